namespace ProjectFlow.Agent.Tests;

internal static class TestFiles
{
    public static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "projectflow-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
