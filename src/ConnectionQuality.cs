namespace EvnoRex
{
    /// <summary>
    /// Members use default numbering from zero, so reordering them changes any stored integer
    /// value.
    /// </summary>
    public enum ConnectionQuality
    {
        Good,        // нормальное соединение
        Acceptable,  // приемлемое соединение (до 200 мс)
        Poor,        // плохое соединение (свыше 200 мс)
        IcmpBlocked, // ICMP блокируется, но игровые серверы доступны
        Blocked,     // ICMP и игровые серверы заблокованы
        NoConnection, // нет соединения
        NoInternet     // нет интернета
    }
}
