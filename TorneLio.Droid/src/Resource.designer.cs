#pragma warning disable 1591

namespace TorneLio.Droid {
	public partial class Resource {
		
		public partial class Styleable {
			
			static Styleable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable()
			{
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0b0000
			public const int Tabbar = 2131427328;
			
			// aapt resource value: 0x7f0b0001
			public const int Toolbar = 2131427329;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7f100000
			public const int provider_paths = 2131755008;
			
			// aapt resource value: 0x7f100001
			public const int xamarin_essentials_fileprovider_file_paths = 2131755009;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
