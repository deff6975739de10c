/*
 * Holds a reference document's text and file details.
 */
using System;

namespace CyroDex.Core.Models;

public class AssistanceDocument
{
    /// <summary>
    /// Each new instance gets a fresh Guid, so two documents never share an id unless one is set by
    /// hand.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Uses local time, unlike ChatMessage, which stamps UTC.
    /// </summary>
    public DateTime UploadedAt { get; set; } = DateTime.Now;
    
    public DocumentType DocumentType { get; set; } = DocumentType.Other;
    public string FileType { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public bool IsSource { get; set; }
    /// <summary>
    /// Nullable, unlike the other text fields, which start as empty strings.
    /// </summary>
    public string? Summary { get; set; }
    
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Categories for a document; Other is the default set on AssistanceDocument.
/// </summary>
public enum DocumentType
{
    SchemaDocumentation,
    UserGuide,
    DataDictionary,
    ERDiagram,
    MigrationNotes,
    Other
}
