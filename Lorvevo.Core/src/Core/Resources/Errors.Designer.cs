namespace Lorvevo.Core.Resources {
    public class Errors {

        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Lorvevo.Core.Resources.Errors", typeof(Errors).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string error_82 => ResourceManager.GetString("error_82", Culture);
    }
}
