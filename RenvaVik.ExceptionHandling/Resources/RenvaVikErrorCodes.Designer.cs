namespace RenvaVik.ExceptionHandling.Resources {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class RenvaVikErrorCodes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal RenvaVikErrorCodes() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RenvaVik.ExceptionHandling.Resources.RenvaVikErrorCodes", typeof(RenvaVikErrorCodes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string DefaultDirectoryAccessError {
            get {
                return ResourceManager.GetString("DefaultDirectoryAccessError", resourceCulture);
            }
        }
        
        internal static string DefaultDirectoryError {
            get {
                return ResourceManager.GetString("DefaultDirectoryError", resourceCulture);
            }
        }
        
        internal static string Exception {
            get {
                return ResourceManager.GetString("Exception", resourceCulture);
            }
        }
        
        internal static string FormatException {
            get {
                return ResourceManager.GetString("FormatException", resourceCulture);
            }
        }

        internal static string InvalidDefaultPrinter {
            get {
                return ResourceManager.GetString("InvalidDefaultPrinter", resourceCulture);
            }
        }
        
        internal static string InvalidHTMLFormat {
            get {
                return ResourceManager.GetString("InvalidHTMLFormat", resourceCulture);
            }
        }
        internal static string InvalidPrinterException {
            get {
                return ResourceManager.GetString("InvalidPrinterException", resourceCulture);
            }
        }
        
        internal static string NoDataFound {
            get {
                return ResourceManager.GetString("NoDataFound", resourceCulture);
            }
        }
        
        internal static string PDFConversionError {
            get {
                return ResourceManager.GetString("PDFConversionError", resourceCulture);
            }
        }
        
        internal static string PDFSaveDirectoryAccessError {
            get {
                return ResourceManager.GetString("PDFSaveDirectoryAccessError", resourceCulture);
            }
        }
        
        internal static string PDFSaveDirectorySearchError {
            get {
                return ResourceManager.GetString("PDFSaveDirectorySearchError", resourceCulture);
            }
        }
        
        internal static string PrintQueueError {
            get {
                return ResourceManager.GetString("PrintQueueError", resourceCulture);
            }
        }
        
        internal static string SecurityException {
            get {
                return ResourceManager.GetString("SecurityException", resourceCulture);
            }
        }
    }
}
