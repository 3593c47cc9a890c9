namespace Lorvevo.Core.Resources {
    public class CommonStrings {

        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Lorvevo.Core.Resources.CommonStrings", typeof(CommonStrings).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string toast_error_something_wrong => ResourceManager.GetString("toast_error_something_wrong", Culture);
    }
}
