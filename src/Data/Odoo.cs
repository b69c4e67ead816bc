/*
 * Plain records for a server's models, their fields, saved designs and records; OdooField sorts
 * its Type string into relation kinds and the one2many line-list kind.
 */
using System.Text.Json.Nodes;

namespace GalroRio.Data;

internal sealed record OdooField(string Name, string Label, string Type, string Relation, bool Stored)
{
    public bool IsRelation => Type is "many2one" or "one2many" or "many2many";
    public bool IsLines => Type == "one2many";
}

internal sealed record OdooModel(string Model, string Label);
internal sealed record DesignInfo(int Id, string Name, string Model, string Updated);
internal sealed record OdooRecord(int Id, string Name);
