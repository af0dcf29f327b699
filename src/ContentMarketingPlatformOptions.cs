/*
 * Binds the Cms configuration section to options that set how long generated preview tokens stay
 * valid, five minutes unless configured.
 */
using EPiServer.ServiceLocation;
using System.ComponentModel.DataAnnotations;

namespace Optimizely.Cms.Cmp.Publishing;
[Options(ConfigurationSection = "Cms")]
public class ContentMarketingPlatformOptions
{
    [Required]
    public TimeSpan PreviewTokenTimeout { get; set; } = TimeSpan.FromMinutes(5);
}
