/*
 * Reads settings from a JSON file, registers a RabbitMQ management client and a migrator in a
 * service container, then resolves the migrator and awaits its queue migration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using EasyNetQ.Management.Client;

using System.Diagnostics.CodeAnalysis;

using Valtenia.Utility.Logging;

namespace ResourceTagMigration;

[ExcludeFromCodeCoverage]
internal static class Program
{
	public static async Task Main(string[] args)
	{
		IConfigurationRoot configuration = new ConfigurationBuilder()
			.AddJsonFile("config/appsettings.json")
			.Build();

		ServiceCollection serviceCollection = new();
		_ = serviceCollection
			.AddSingleton<IConfiguration>(configuration)
			.AddTransient<ResourceTagMigrator>()
			.AddTransient<ManagementClient>(sp =>
			{
				IConfiguration configuration = sp.GetRequiredService<IConfiguration>();
				// A missing URL throws before any client is built, but missing credentials are not
				// an error.
				string rabbitMQ_URL = configuration["RabbitMQ:URL"] ?? throw new ArgumentNullException("RabbitMQ:URL must be set.");
				string rabbitMQ_Username = configuration["RabbitMQ:Username"] ?? string.Empty;
				string rabbitMQ_Password = configuration["RabbitMQ:Password"] ?? string.Empty;
				return new ManagementClient(new Uri(rabbitMQ_URL), rabbitMQ_Username, rabbitMQ_Password);
			})
			.UseVpms3Logging();

		ServiceProvider serviceProvider = serviceCollection.BuildServiceProvider();
		ResourceTagMigrator migrator = serviceProvider.GetRequiredService<ResourceTagMigrator>();
		// The program ends when this await completes, and any exception it raises is left
		// unhandled.
		await migrator.MigrateQueuesAsync();
	}
}
