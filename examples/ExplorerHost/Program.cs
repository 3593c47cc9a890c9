using System;
using System.Linq;
using System.Runtime.InteropServices;
using SelleTor;

// Usage: ExplorerHost <path> ...
// Loads each icon overlay handler of SelleTor, asks it for its overlay icon (MAX_PATH buffer) and
// priority, then whether each path is one of its members (0 = S_OK).
foreach (var type in typeof(IShellIconOverlayIdentifier).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IShellIconOverlayIdentifier).IsAssignableFrom(t)))
{
    var handler = (IShellIconOverlayIdentifier)Activator.CreateInstance(type);
    var buffer = Marshal.AllocHGlobal(520);
    Marshal.WriteInt16(buffer, 0);
    var hr = handler.GetOverlayInfo(buffer, 260, out int index, out uint flags);
    handler.GetPriority(out int priority);
    Console.WriteLine($"{type.Name}: GetOverlayInfo={hr} icon={Marshal.PtrToStringUni(buffer)} index={index} flags={flags} priority={priority}");
    Marshal.FreeHGlobal(buffer);
    foreach (var path in args)
        Console.WriteLine($"  IsMemberOf {path} = {handler.IsMemberOf(path, 0)}");
}
