namespace DotNetXmppPipe
{
    /// <summary>
    /// Receives each line that StdInOut reads from standard input.
    /// </summary>
    public interface ICommandListerner
    {
        void OnRead(string line);
    }
}
