namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Keeps the tuning state across restarts, suspend and resume; resolving it restores the persisted settings.
    /// </summary>
    public interface IApplicationPersistence
    {
    }
}
