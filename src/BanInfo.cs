/*
 * Plain data holder for one player's ban record: nickname, optional date, admin, reason and
 * duration, plus a banned flag.
 */
using System.Net.Http;
using System.Text.Json;

namespace EvnoRex
{
    public class BanInfo
    {
        public string Nick { get; set; }
        public string? Date { get; set; }
        public string? Admin { get; set; }
        public string? Reason { get; set; }
        public string? Duration { get; set; }
        public bool IsBanned { get; set; }
    }
}
