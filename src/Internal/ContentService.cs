/*
 * Loads, validates and publishes content for CMP publishing requests, and turns failures into
 * ProblemDetailsException carrying HTTP status codes. GetContent finds an item by GUID, culture
 * and optional version, then requires Edit access. Validate checks the publish status transition
 * before running the CMS validators. Publish publishes a writable clone of the item and any
 * unpublished media in its asset folder. TryToUpdateCmpTrackingPixel writes a value into a
 * language-specific property and saves with publish. The parameterless constructor gets every
 * dependency from the service locator.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Optimizely.Cms.Cmp.Publishing.Models.Publishing;
using Optimizely.Cms.Cmp.Publishing.Models.Validation;
using Optimizely.Cms.Cmp.Publishing.Problems;
using ValidationError = Optimizely.Cms.Cmp.Publishing.Models.Validation.ValidationError;
using ValidationResult = Optimizely.Cms.Cmp.Publishing.Models.Validation.ValidationResult;

namespace Optimizely.Cms.Cmp.Publishing.Internal
{
    /// <summary>
    /// Service for encapsulating business logic for Content Helper
    /// </summary>
    public class ContentService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IContentRepository _contentRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentAccessEvaluator _contentAccessEvaluator;
        private readonly IPrincipalAccessor _principalAccessor;
        private readonly IStatusTransitionEvaluator _statusTransitionEvaluator;
        private readonly IValidationService _validationService;
        private readonly ContentAssetHelper _contentAssetHelper;
        private readonly ILogger<ContentService> _logger;
        /// <summary>
        /// The content type must define this property, and the content must carry it, before a
        /// tracking pixel is written.
        /// </summary>
        private const string TrackingPixelProperty = "CmpTrackingPixel";

        /// <summary>
        /// ctor
        /// </summary>
        public ContentService() : this(
            ServiceLocator.Current.GetInstance<IHttpContextAccessor>(),
            ServiceLocator.Current.GetInstance<IContentRepository>(),
            ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<IContentAccessEvaluator>(),
            ServiceLocator.Current.GetInstance<IPrincipalAccessor>(),
            ServiceLocator.Current.GetInstance<IStatusTransitionEvaluator>(),
            ServiceLocator.Current.GetInstance<IValidationService>(),
             ServiceLocator.Current.GetInstance<ContentAssetHelper>(),
            ServiceLocator.Current.GetInstance<ILogger<ContentService>>())
        {
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="httpContextAccessor">http context accessor</param>
        /// <param name="contentRepository"></param>
        /// <param name="contentAccessEvaluator"></param>
        /// <param name="principalAccessor"></param>
        /// <param name="logger"></param>
        public ContentService(
            IHttpContextAccessor httpContextAccessor,
            IContentRepository contentRepository,
            IContentTypeRepository contentTypeRepository,
            IContentAccessEvaluator contentAccessEvaluator,
            IPrincipalAccessor principalAccessor,
            IStatusTransitionEvaluator statusTransitionEvaluator,
            IValidationService validationService,
            ContentAssetHelper contentAssetHelper,
            ILogger<ContentService> logger
            )
        {
            _httpContextAccessor = httpContextAccessor;
            _contentRepository = contentRepository;
            _contentTypeRepository = contentTypeRepository;
            _contentAccessEvaluator = contentAccessEvaluator;
            _principalAccessor = principalAccessor;
            _statusTransitionEvaluator = statusTransitionEvaluator;
            _validationService = validationService;
            _contentAssetHelper = contentAssetHelper;
            _logger = logger;
        }

        /// <summary>
        /// Validate content before
        /// </summary>
        /// <param name="content">content</param>
        /// <returns><see cref="ValidationResult"/></returns>
        public ValidationResult Validate(IContent content)
        {
            // Checked first, so content that cannot move to published gets a single "Status" error
            // and the validators are not run.
            var transition = _statusTransitionEvaluator.Evaluate(content, SaveAction.Publish);

            if (transition == StatusTransition.Invalid)
            {
                return new ValidationResult(new[]
                {
                    new ValidationError(
                        PropertyName: "Status",
                        ErrorMessage: "The action can not be performed on the content in its current state")
                });
            }

            // An exception thrown by a validator becomes a 500 problem that carries only the
            // exception message.
            try
            {
                var result = _validationService
                  .Validate(content)
                  .Select(x => new ValidationError(PropertyName: x.PropertyName, ErrorMessage: x.ErrorMessage))
                  .ToList();

                // An empty list means the content passed, and HasError is false.
                return new ValidationResult(result);
            }
            catch (Exception ex)
            {
                throw new ProblemDetailsException(
                    statusCode: 500,
                    detail: ex.Message);
            }
        }

        /// <summary>
        /// Publish content
        /// </summary>
        /// <param name="content">content</param>
        /// <returns><see cref="ContentPublishModel"/></returns>
        public virtual ContentPublishModel Publish(IContent content)
        {
            try
            {
                // Loaded content is read-only, so a writable clone is published; the returned
                // model still uses the original's GUID and name.
                var duplicatedContent = (IContent)((IReadOnly)content).CreateWritableClone();
                _contentRepository.Publish(duplicatedContent);

                // Also, if there are images or medias, publish them too
                var contentAssetFolder = _contentAssetHelper.GetAssetFolder(content.ContentLink);

                // If the content has no asset folder, only the content itself is published.
                if (contentAssetFolder != null)
                {
                    // Descendants cover every level under the folder, so media in nested
                    // subfolders is included; items that are not media, such as folders, fail the
                    // type check below.
                    var imageContentRefs = _contentRepository.GetDescendents(contentAssetFolder.ContentLink);
                    foreach (var contentRef in imageContentRefs)
                    {
                        var imageContent = _contentRepository.Get<IContent>(contentRef);
                        // Only media whose status is not Published is cloned and published; media
                        // that is already published is left as it is.
                        if (imageContent is IContentMedia contentMedia && ((IVersionable)contentMedia).Status != VersionStatus.Published)
                        {
                            var duplicatedImage = ((IReadOnly)imageContent).CreateWritableClone() as IContentMedia;
                            _contentRepository.Publish(duplicatedImage);
                        }
                    }
                }

                return new ContentPublishModel(ContentId: content.ContentGuid, DisplayName: content.Name);
            }
            catch (Exception ex)
            {
                // A failure while publishing media also becomes a 500, and the content published
                // earlier in this method is not undone.
                throw new ProblemDetailsException(
                    statusCode: 500,
                    detail: ex.Message);
            }
        }

        /// <summary>
        /// Best effort: returns without action for an empty pixel or a missing or
        /// non-language-specific property, and logs a warning instead of throwing when the save
        /// fails.
        /// </summary>
        internal void TryToUpdateCmpTrackingPixel(IContent content, string trackingPixel)
        {
            if (string.IsNullOrWhiteSpace(trackingPixel))
            {
                return;
            }

            // Only if ContentType has CmpTrackingPixel property definition and it's a language-specific property
            var contentType = _contentTypeRepository.Load(content.ContentTypeID);
            var trackingPixelProperty = contentType?.PropertyDefinitions?
                .FirstOrDefault(p => p.Name == TrackingPixelProperty);

            if (trackingPixelProperty is not null && trackingPixelProperty.LanguageSpecific)
            {
                IContentData writableContent = (IContentData)((IReadOnly)content).CreateWritableClone();

                // The definition on the content type is not enough on its own, so the property is
                // also checked on this content instance.
                if (writableContent.Property.Contains(TrackingPixelProperty))
                {
                    try
                    {
                        writableContent.Property[TrackingPixelProperty].Value = trackingPixel;
                        // SkipValidation keeps validation rules from blocking the save, and
                        // Publish makes the new value live in a new published version.
                        _contentRepository.Save((IContent)writableContent, SaveAction.SkipValidation | SaveAction.Publish);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            $"Cannot update Cmp Tracking Pixel for the content: {content.ContentLink}.");
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in this order: parse the culture (400), look up by GUID (400), look up the
        /// version if one is given (400), check access (401 or 403).
        /// </summary>
        internal IContent GetContent(Guid contentId, int versionId, string lang)
        {
            CultureInfo culture;

            try
            {
                // A name that makes CultureInfo throw is reported as a 400; an empty string gives
                // the invariant culture and does not fail.
                culture = new CultureInfo(lang);
            }
            catch
            {
                throw new ProblemDetailsException(
                   statusCode: 400,
                   detail: $"Language {lang} is not a valid culture.");
            }

            if (!_contentRepository.TryGet<IContent>(contentId, culture, out IContent? content))
            {
                throw new ProblemDetailsException(
                    statusCode: 400,
                    detail: $"Content with key '{contentId}' and culture '{culture.Name}' was not found.");
            }

            // A versionId of 0 keeps the item found by GUID; otherwise a reference is built with
            // the same ID and provider and that version, so ID 42 with version 7 loads 42_7.
            if (versionId != 0)
            {
                var contentReference = new ContentReference(content.ContentLink.ID, versionId, content.ContentLink.ProviderName);
                if (!_contentRepository.TryGet(contentReference, culture, out content))
                {
                    throw new ProblemDetailsException(
                        statusCode: 400,
                        detail: $"Content with key '{contentId}' and versionId '{versionId}' and language '{lang}' was not found.");
                }
            }

            // The current principal needs Edit level on this content; read access alone fails.
            var access = _contentAccessEvaluator.HasAccess(
                content,
                _principalAccessor.Principal,
                AccessLevel.Edit);

            if (!access)
            {
                // An authenticated user without rights gets 403; a request with no authenticated
                // user gets 401.
                if (_httpContextAccessor.HttpContext.User?.Identity?.IsAuthenticated == true)
                {
                    throw new ProblemDetailsException(
                        statusCode: 403,
                        detail: $"You don't have access right to access content with key '{contentId}'.");
                }
                else
                {
                    throw new ProblemDetailsException(
                        statusCode: 401,
                        detail: $"You don't have access right to access content with key '{contentId}'.");
                }
            }

            return content;
        }
    }
}
