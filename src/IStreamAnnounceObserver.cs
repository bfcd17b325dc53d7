/// <summary>
/// Told by the StreamAnnounceReceiver whenever the information announced by a serial changes.
/// </summary>
public interface IStreamAnnounceObserver
{
    void Update(uint serial, StreamInformation info);
}
