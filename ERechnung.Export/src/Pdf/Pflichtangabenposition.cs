using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Wo die gesetzlichen Pflichtangaben angebracht werden.
/// </summary>
public enum Pflichtangabenposition
{
    /// <summary>Nicht gesondert anbringen (Standard).</summary>
    Keine = 0,
    /// <summary>Unter dem Text.</summary>
    UnterDemText = 1,
    /// <summary>Am Seitenende.</summary>
    AmSeitenende = 2,
}
