/*
 * Record describing a table for display: its names, category, description, row count and whether
 * it may be cleared.
 */
namespace Cajas.Core.Interfaces;

public record TableInfo(
    string TableName,
    string DisplayName,
    string Category,
    string Description,
    int RecordCount,
    bool CanClear,
    string? BlockedReason
);
