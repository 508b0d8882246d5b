/*
 * Request body holding an optional path to a SQLite database to migrate from.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Data;
using Agent.Services;

namespace Agent.Controllers;

public class MigrateFromSqliteRequest
{
    public string? SqlitePath { get; set; }
}
