namespace Telmeria.Hubic.Sync.WPF.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	public class Resources {
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		internal Resources() {
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Telmeria.Hubic.Sync.WPF.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

        public static System.Drawing.Icon hbc_systr_hbcok {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_hbcok", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_hbcok_pause {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_hbcok_pause", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_ncntd {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_ncntd", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_syn01 {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_syn01", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_syn02 {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_syn02", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_syn03 {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_syn03", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_unsyn {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_unsyn", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon hbc_systr_wrning {
            get {
                object obj = ResourceManager.GetObject("hbc_systr_wrning", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon IconHubic {
            get {
                object obj = ResourceManager.GetObject("IconHubic", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
