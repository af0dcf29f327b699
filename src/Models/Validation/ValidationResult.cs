namespace Optimizely.Cms.Cmp.Publishing.Models.Validation
{
    /// <summary>
    /// Validation result model
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="errors">list of <see cref="ValidationError"/> validation erors</param>
        public ValidationResult(IList<ValidationError> errors)
        {
            // A null list is rejected so that HasError never has to guard against it; an empty
            // list means the content passed validation.
            ArgumentNullException.ThrowIfNull(errors);

            Errors = errors;
        }

        /// <summary>
        /// List of <see cref="ValidationError"/> validation errors
        /// </summary>
        public IList<ValidationError> Errors { get; init; }

        /// <summary>
        /// Indicates there is any erors
        /// </summary>
        public bool HasError => Errors.Any();
    }
}
