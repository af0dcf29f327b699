namespace Optimizely.Cms.Cmp.Publishing.Models.Publishing
{
    /// <summary>
    /// Content Publish Model
    /// </summary>
    /// <param name="ContentId">Content Unique Id</param>
    /// <param name="DisplayName">Content DisplayName</param>
    public record ContentPublishModel(Guid ContentId, string DisplayName);
}
