namespace Belrorex.Bridge.Services.AgentRuns;

public sealed record AgentRunHistoryOptions(string HistoryPath)
{
    public static AgentRunHistoryOptions Default()
    {
        // History file is .belrorex/agent-runs.json under the user's home folder.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex");
        return new AgentRunHistoryOptions(Path.Combine(directory, "agent-runs.json"));
    }
}
