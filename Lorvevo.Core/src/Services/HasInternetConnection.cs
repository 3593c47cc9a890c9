namespace Lorvevo.Services
{
    /// <summary>
    /// Tells whether the machine is online; each host gives its own check.
    /// </summary>
    public delegate bool HasInternetConnection();
}
