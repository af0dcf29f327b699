using System.Reflection;

namespace Optimizely.Cms.Cmp.Publishing.Internal
{
	/// <summary>
	/// Set of helpers for versioning of the entities
	/// </summary>
	internal sealed class VersioningHelper
	{
		/// <summary>
		/// Get the version for the passed-in assembly
		/// </summary>
		/// <typeparam name="T">type from target assembly</typeparam>
		/// <returns></returns>
		public static string GetAssemblyVersion<T>()
		{
			var assembly = typeof(T).Assembly;
			// The informational version is preferred because it can carry suffixes that the
			// numeric assembly version cannot.
			var attr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

			if (attr is not null)
			{
				return attr.InformationalVersion;
			}

			// "0.0.0" is returned only when the assembly reports no version at all.
			return assembly.GetName()?.Version?.ToString() ?? "0.0.0";
		}
	}
}
