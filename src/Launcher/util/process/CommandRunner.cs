namespace Launcher.util.process
{
    internal static class CommandRunner
    {
        public static Task<int> RunCommandAsync(string command, string workingDirectory, bool asAdmin)
        {
            throw new NotImplementedException();
        }
    }
}
