namespace Optimizely.Cms.Cmp.Publishing.Models.Validation
{
    /// <summary>
    /// Validation error model
    /// </summary>
    /// <param name="PropertyName">Property name</param>
    /// <param name="ErrorMessage">Error message</param>
    public record ValidationError(string PropertyName, string ErrorMessage);
}
