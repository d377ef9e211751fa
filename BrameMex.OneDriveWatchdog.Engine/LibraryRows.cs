using Microsoft.Data.Sqlite;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// одна строка библиотеки: область, суффикс, имя, путь, адрес, число файлов и байт
/// </summary>
public sealed record LibraryRow(
    string Scope,
    string Suffix,
    string Name,
    string Path,
    string Url,
    long Files,
    long Bytes);

/// <summary>
/// файл или папка: имя, папка, состояние, признак проблемы, размер и время изменения
/// </summary>
public sealed record FileRow(
    string Name,
    string Folder,
    string State,
    bool Problem,
    long Size,
    DateTime? Changed);
