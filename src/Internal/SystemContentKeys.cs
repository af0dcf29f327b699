namespace Optimizely.Cms.Cmp.Publishing.Internal
{
	/// <summary>
	/// Helper definitions for the localized system content ids
	/// </summary>
	internal class SystemContentKeys
	{
		/// <summary>
		/// RootPage
		/// </summary>
		public static readonly Guid RootPage = new("43f936c9-9b23-4ea3-97b2-61c538ad07c9");
	}
}
