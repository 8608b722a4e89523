/*
 * Registers the settings instance as a singleton and ChangelogBuilder as a transient
 * IChangelogBuilder, and returns the collection for chaining.
 */
using dorrenex.changelog.builders;
using Microsoft.Extensions.DependencyInjection;

namespace dorrenex.changelog.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddChangelogServices(this IServiceCollection services, ChangelogSettings changelogSettings)
    {
        return services
            .AddSingleton(changelogSettings)
            .AddTransient<IChangelogBuilder, ChangelogBuilder>();
    }
}
