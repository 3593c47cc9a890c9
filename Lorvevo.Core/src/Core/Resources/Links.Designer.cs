namespace Lorvevo.Core.Resources {
    public class Links {

        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Lorvevo.Core.Resources.Links", typeof(Links).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string contact_us => ResourceManager.GetString("contact_us", Culture);

        public static string forgot_pass => ResourceManager.GetString("forgot_pass", Culture);

        public static string privacy => ResourceManager.GetString("privacy", Culture);

        public static string terms => ResourceManager.GetString("terms", Culture);
    }
}
