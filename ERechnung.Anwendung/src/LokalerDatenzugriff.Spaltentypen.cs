/*
 * Holds the column types of the tabular exports.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Import;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.Pdf;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Each member has an explicit number, so reordering the members does not change their values.
    /// </summary>
    private enum Spaltentyp
    {
        /// <summary>
        /// Text is 0, so it is also the enum's default value.
        /// </summary>
        Text = 0,
        Zahl = 1,
        Ganzzahl = 2,
        Datum = 3,
    }
}
