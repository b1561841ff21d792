using Belrorex.Loft.Analytics;
using Belrorex.Loft.Enterprise;
using Belrorex.Loft.Extensions;
using Belrorex.Tests.Flock;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Xunit;

namespace Belrorex.Tests.Enterprise;

/// <summary>
/// The enterprise services as AddLoftEnterprise joins them, against the PostgreSQL of
/// <c>BELROREX_TEST_POSTGRES</c>, in a schema of their own that the test drops afterwards.
/// </summary>
[Collection(PostgresCollection.Name)]
public class EnterprisePostgresRoundTripTests
{
    [PostgresFact]
    public async Task Roles_workspaces_sla_and_audit_round_trip_through_postgres()
    {
        var connectionString = Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)!;
        var schema = "enterprise_rt_" + Guid.NewGuid().ToString("N")[..8];
        await using (var admin = NpgsqlDataSource.Create(connectionString))
            await admin.CreateCommand($"CREATE SCHEMA {schema}").ExecuteNonQueryAsync();

        var services = new ServiceCollection().AddLogging();
        services.AddSingleton(new NpgsqlDataSourceBuilder(connectionString) { ConnectionStringBuilder = { SearchPath = schema } }.Build());
        services.AddSingleton<ITimescaleDetector, TimescaleDetector>();
        services.AddSingleton<IAnalyticsQueryEngine, PostgresAnalyticsQueryEngine>();
        services.AddLoftEnterprise();
        await using var provider = services.BuildServiceProvider();
        try
        {
            foreach (var hosted in provider.GetServices<IHostedService>())
                await hosted.StartAsync(CancellationToken.None);

            using var scope = provider.CreateScope();
            var rbac = scope.ServiceProvider.GetRequiredService<IRbacService>();
            var repo = scope.ServiceProvider.GetRequiredService<IEnterpriseRepository>();
            var sla = scope.ServiceProvider.GetRequiredService<ISlaService>();
            var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();
            Guid orgId = Guid.NewGuid(), userId = Guid.NewGuid(), adminId = Guid.NewGuid(), interfaceId = Guid.NewGuid();

            Assert.True((await rbac.AssignRoleAsync(userId, orgId, LoftRole.Editor, null, adminId)).IsSuccess);
            Assert.Equal(LoftRole.Editor, await rbac.GetEffectiveRoleAsync(userId, orgId));
            Assert.Equal(adminId, Assert.Single((await rbac.GetOrgRolesAsync(orgId)).Value).AssignedBy);

            var workspace = (await repo.CreateWorkspaceAsync(new Workspace { OrgId = orgId, Name = "Lab", CreatedBy = adminId })).Value;
            Assert.True((await repo.AddWorkspaceMemberAsync(workspace.Id, userId)).IsSuccess);
            Assert.Equal(userId, Assert.Single((await repo.GetWorkspaceAsync(workspace.Id)).Value!.MemberIds));

            Assert.True((await sla.CreateDefinitionAsync(new SlaDefinition
            {
                InterfaceId = interfaceId, OrgId = orgId, UptimeTargetPercent = 99.5,
                MaxErrorRatePercent = 2, MinMessagesPerHour = 10, MaxProcessingMs = 800, CreatedBy = adminId,
            })).IsSuccess);
            Assert.Equal(800, (await sla.GetDefinitionAsync(interfaceId)).Value!.MaxProcessingMs);

            await audit.LogAsync(new AuditLogEntry
            {
                OrgId = orgId, UserId = adminId, Action = "POST /api/loft/admin/roles",
                ResourceType = "roles", Details = new() { ["role"] = "editor" },
            });
            var entry = Assert.Single((await audit.QueryAsync(new AuditLogQuery { OrgId = orgId, ResourceType = "roles" })).Value);
            Assert.Equal(("POST /api/loft/admin/roles", "editor"), (entry.Action, entry.Details!["role"].ToString()));
        }
        finally
        {
            await using var admin = NpgsqlDataSource.Create(connectionString);
            await admin.CreateCommand($"DROP SCHEMA IF EXISTS {schema} CASCADE").ExecuteNonQueryAsync();
        }
    }
}
