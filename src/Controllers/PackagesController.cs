/*
 * Exposes a GET endpoint that reports the versions of this publishing package and of the CMS core,
 * CMS UI and integration API assemblies. Each version is looked up through a type that lives in
 * that assembly.
 */
using Microsoft.AspNetCore.Mvc;
using Optimizely.Cms.Cmp.Publishing.Internal;

namespace Optimizely.Cms.Cmp.Publishing.Controllers;

public class PackagesController : BaseController
{
    [Route("/api/orchestrate/packages")]
    [HttpGet]
    [ProducesResponseType(200, Type = typeof(CmsCmpPublishingPackageVersions))]
    public CmsCmpPublishingPackageVersions Packages()
    {
        // Each generic argument only picks the assembly. The string comes from VersioningHelper
        // for the assembly that contains that type.
        return new CmsCmpPublishingPackageVersions(
            OrchestrateVersion: VersioningHelper.GetAssemblyVersion<PackagesController>(),
            CmsCoreVersion: VersioningHelper.GetAssemblyVersion<EPiServer.Core.ContentReference>(),
            CmsUiVersion: VersioningHelper.GetAssemblyVersion<EPiServer.Cms.Shell.CmsUIDefaults>(),
            IntegrationApiVersion: VersioningHelper.GetAssemblyVersion<Optimizely.Cms.Preview1.CmsServiceOptions>()
            );
    }

}

public record CmsCmpPublishingPackageVersions(
    string OrchestrateVersion,
    string CmsCoreVersion,
    string CmsUiVersion,
    string IntegrationApiVersion);
