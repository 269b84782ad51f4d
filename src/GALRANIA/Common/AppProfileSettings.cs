using System.Configuration;

namespace GALRANIA.Common
{
	/// <summary>
	/// The host application's profile, read from the appSettings of the running program's config.
	/// </summary>
	class AppProfileSettings
	{
		internal static readonly AppProfileSettings Instance = new AppProfileSettings();

		internal string ThemeName
		{
			get { return ConfigurationManager.AppSettings["ThemeName"] ?? string.Empty; }
		}
	}
}
