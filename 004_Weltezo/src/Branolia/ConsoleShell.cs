namespace Weltezo.Branolia
{
    /// <summary>
    /// The console shell's remoting service, published as "AcwShell". The shell program holds the
    /// implementation; callers reach it through AcwProvider.ConnectToLocalService.
    /// </summary>
    public abstract class ConsoleShell : AcwService
    {
        /// <summary>
        /// Asks the shell to restart the applications it runs.
        /// </summary>
        public abstract void RestartApplications();
    }
}
