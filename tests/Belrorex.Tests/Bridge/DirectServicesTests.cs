using Belrorex.Bridge.Services.Direct;
using Belrorex.Core.Application.Events;
using Belrorex.Loft.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Belrorex.Tests.Bridge;

public class DirectServicesTests
{
    [Fact]
    public async Task Persona_session_start_runs_started_hooks_and_takes_the_personas_group()
    {
        var dataPath = Directory.CreateTempSubdirectory().FullName;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Belrorex:DataPath"] = dataPath })
            .Build();
        var store = new PersonaProfileStore(configuration);
        await store.SaveAsync(new PersonaProfile { Id = "lab-analyst", DisplayName = "Lab analyst", Group = "lab" });
        var hooks = new SessionHookRegistry();
        var started = new List<string>();
        hooks.Register(PersonaSessionBridge.SessionStarted, (id, _) => { started.Add(id); return Task.CompletedTask; });
        var context = new SessionGroupContext();
        var bridge = new PersonaSessionBridge(store, context, hooks);

        var session = await bridge.StartAsync("lab-analyst");
        var unknown = await bridge.StartAsync("nobody");

        Assert.True(session.IsSuccess);
        Assert.Equal("lab", context.Group);
        Assert.Equal([session.Value.SessionId], started);
        Assert.Equal("NOT_FOUND", unknown.Error.Code);
    }

    [Fact]
    public async Task Cohort_documents_are_read_from_the_sqlite_store_by_cohort_oldest_first()
    {
        var dbPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "loft.db");
        var service = new CohortDocumentService(new LoftDataConfiguration { SqliteDbPath = dbPath });
        Assert.Empty(await service.GetByCohortAsync("c1"));

        await using (var connection = new SqliteConnection($"Data Source={dbPath}"))
        {
            await connection.OpenAsync();
            var insert = connection.CreateCommand();
            insert.CommandText = """
                INSERT INTO cohort_document VALUES
                  ('d2', 'c1', 'hl7v2', 'MSH|2', '2026-01-02T00:00:00Z'),
                  ('d1', 'c1', 'hl7v2', 'MSH|1', '2026-01-01T00:00:00Z'),
                  ('d3', 'c2', 'fhir', '{}', '2026-01-01T00:00:00Z');
                """;
            await insert.ExecuteNonQueryAsync();
        }

        var documents = await service.GetByCohortAsync("c1");

        Assert.Equal(["d1", "d2"], documents.Select(d => d.DocumentId));
        Assert.Equal("fhir", (await service.GetAsync("d3"))!.DocumentType);
    }
}
