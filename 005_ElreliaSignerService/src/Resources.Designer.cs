namespace Elrelia.Signer.Service {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class for the images of Resources.resx.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Elrelia.Signer.Service.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap certificate_outline {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("certificate_outline")));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon (the tray icon).
        /// </summary>
        internal static System.Drawing.Icon icon {
            get {
                return ((System.Drawing.Icon)(ResourceManager.GetObject("icon")));
            }
        }
    }
}
