namespace EventLogManaged
{
    /// <summary>
    /// Event ids that entries are written with.
    /// </summary>
    enum EventId
    {
        None,
        NetworkAdapterInformation,
        NetworkAdapterFailure
    }
}
