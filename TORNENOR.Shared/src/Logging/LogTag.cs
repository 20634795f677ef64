/*
 * Named tags for log entries; with no explicit values, each member's value is its position from
 * zero.
 */
namespace TORNENOR.Shared.Logging;

public enum LogTag { 
    Xor, Sentinela, SentinelaSair, AntiDump, Kill, KillFail, NoKill,
    Lockdown, Cofre20, Watchdog, Shutdown, Cache2024, CacheDinamico,
    XorBackup, Quarentena, Blindagem, Tray, CalibXor, Disco, BglWatch,
    ZipWatch, ShadowBan, ErroShadowBan 
}
