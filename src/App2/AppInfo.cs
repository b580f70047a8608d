/*
 * Holds fixed application identity values and builds a version-check URL from string-table pieces.
 * The download and source URLs are read from the table once, during static initialization.
 */
using Avalonia.Utilities;

namespace App2
{
	static class AppInfo
	{
		public const string PlatformName = "Tickeys_Win";
		public const string CompanyDomain = "Makerworks.example";
		public const string WebsiteUrl = "https://www.makerworks.example";
		/// <summary>
		/// Joins four table strings in order, then appends the language with no separator.
		/// </summary>
		public static string GetVersionUrl(string language)
		{
			return $"{Strings.StringTable.GetString45()}{Strings.StringTable.GetString46()}{Strings.StringTable.GetString47()}{Strings.StringTable.GetString48()}{language}";
		}

		public static string DownloadUrl = Strings.StringTable.GetString49();
		public static string SourceUrl = Strings.StringTable.GetString50();
	}
}
