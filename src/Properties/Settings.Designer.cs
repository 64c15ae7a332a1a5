using System.Configuration;
using System.Diagnostics;

namespace Resto.Front.Api.WinnersPlugin.Properties;

[global::System.Runtime.CompilerServices.CompilerGenerated]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.2.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
	private static Settings defaultInstance = (Settings)ApplicationSettingsBase.Synchronized(new Settings());

	public static Settings Default => defaultInstance;

	[global::System.Configuration.ApplicationScopedSetting]
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.Configuration.DefaultSettingValue("https://loyalty-api.example")]
	public string server
	{
		get
		{
			return (string)this["server"];
		}
	}

	[global::System.Configuration.ApplicationScopedSetting]
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.Configuration.DefaultSettingValue("YOUR_API_TOKEN")]
	public string token
	{
		get
		{
			return (string)this["token"];
		}
	}

	[global::System.Configuration.ApplicationScopedSetting]
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.Configuration.DefaultSettingValue("Neon")]
	public string discount_type
	{
		get
		{
			return (string)this["discount_type"];
		}
	}

	[global::System.Configuration.ApplicationScopedSetting]
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.Configuration.DefaultSettingValue("00000000-0000-0000-0000-000000000000")]
	public string organization_id
	{
		get
		{
			return (string)this["organization_id"];
		}
	}
}
