/*
 * Writes log entries to standard output, with every public overload going through Write.
 */
using System;

namespace Shared;

// One console line per entry: UTC time, level, source, tenant where given, message.
public static class Log
{
    public static void Info(string message, string source) => Write("INFO", null, message, source);
    public static void Info(Guid tenant, string message, string source) => Write("INFO", tenant, message, source);
    public static void Warning(Guid tenant, string message, string source) => Write("WARNING", tenant, message, source);
    public static void Error(string message, string source) => Write("ERROR", null, message, source);
    public static void Error(Guid tenant, string message, string source) => Write("ERROR", tenant, message, source);

    private static void Write(string level, Guid? tenant, string message, string source)
    {
        // Example: Error("disk full", "Azure") prints "<time> ERROR [Azure] disk full", the u
        // format giving UTC as yyyy-MM-dd HH:mm:ssZ.
        Console.WriteLine($"{DateTime.UtcNow:u} {level} [{source}]{(tenant.HasValue ? " " + tenant : "")} {message}");
    }
}
