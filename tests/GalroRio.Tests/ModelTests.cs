/*
 * Exercises the report model without any server. A design survives a write and read of its JSON
 * file unchanged, and an empty file is refused with a Thai message. Paper and page sizes follow
 * format, orientation and label sheets, and a lines table scales its columns to the printable
 * width. Box cells honour groups and gaps, the undo history drops repeated states, and the string
 * table switches between Thai and English.
 */
using System.Text.Json.Nodes;
using GalroRio.Model;

namespace GalroRio.Tests;

public class ModelTests
{
    [Fact]
    public void DesignFile_SavedAndOpened_KeepsEverySetting()
    {
        var design = new ReportDesign
        {
            Name = "ใบแจ้งหนี้", Model = "account.move", Replaces = "account.report_invoice",
            Copies = ["ต้นฉบับ", "สำเนา"], CopiesEn = ["ORIGINAL", "COPY"], Lang = "partner", FileName = "object.name",
            PrintDomain = new JsonArray(new JsonArray("move_type", "=", "out_invoice")), Companies = [1],
            Paper = new Paper { Format = "Custom", Width = 100, Height = 150, OffsetX = 1.5, OffsetY = -2 },
            Background = new Background { Image = "data:image/png;base64,AAAA", Print = true, Opacity = 0.4 },
            Labels = new LabelSheet { Rows = 7, Columns = 2, Width = 99.1, Height = 38.1, PerRecord = "2", Skip = 3, Outline = true },
            Items = [new() { Type = "boxes", X = 10, Y = 10, W = 55.4, Count = 13, Groups = "1,4,5,2,1", Gap = 1.5,
                             VisibleIf = "o.state == 'posted'", StyleIf = new StyleIf { When = "o.amount_total < 0", Bold = true },
                             Font = new FontSpec { Size = 9, Bold = true, Align = "right" } }],
            Lines = new LinesTable { Field = "invoice_line_ids", PerPage = 3, Carry = new Carry { Field = "price_subtotal" },
                                     Columns = [new() { Title = "รายการ", W = 40, Value = "line.name", Wrap = true }] },
        };
        // The file is written through WriteAtomic and read back from disk, so the text compared
        // below is exactly what the file holds.
        var path = Paths.Of("design.obrd");
        Paths.WriteAtomic(path, design.ToJson());
        var text = File.ReadAllText(path);
        var back = ReportDesign.FromJson(text);

        // Serialising the parsed design again must give the same text, so no setting is lost in a
        // save-and-open cycle.
        Assert.Equal(text, back.ToJson());
        // label_in with its Thai text is never set above, so Carry writes that value out even when
        // only its Field was given.
        foreach (var name in new[] { "\"per_page\": 3", "\"label_in\": \"ยอดยกมา\"", "\"offset_x\": 1.5", "\"visible_if\"",
                                     "\"style_if\": {", "\"replaces\"", "\"copies\"", "\"per_record\": \"2\"", "\"name\": \"ใบแจ้งหนี้\"" })
            Assert.Contains(name, text);
        // No property is ever written as null; unset ones are left out of the file.
        Assert.DoesNotContain("null", text);
        // With Labels set, PageSize is one label, 99.1 x 38.1, not the 100 x 150 custom paper.
        Assert.Equal((99.1, 38.1), (back.PageSize.Width, back.PageSize.Height));
        Assert.Equal("o.amount_total < 0", back.Items[0].StyleIf!.When);
    }

    [Fact]
    public void DesignFile_Empty_IsRefused()
    {
        // The language is set first because the refusal message is compared in Thai.
        L.Init("th");
        var e = Assert.Throws<UserException>(() => ReportDesign.FromJson("  "));
        Assert.Equal("ไฟล์แบบรายงานว่างเปล่า", e.Message);
    }

    [Fact]
    public void Paper_Sizes()
    {
        Assert.Equal(new(297, 210), new Paper { Format = "A4", Orientation = "Landscape" }.Size);
        Assert.Equal(new(148, 210), new Paper { Format = "A5" }.Size);
        // Custom takes Width and Height and swaps them for landscape too, so 80 x 120 becomes 120
        // x 80; a bare design is portrait A4, 210 x 297.
        Assert.Equal(new(120, 80), new Paper { Format = "Custom", Width = 80, Height = 120, Orientation = "Landscape" }.Size);
        Assert.Equal(new(210, 297), new ReportDesign().PageSize);
    }

    [Fact]
    public void LinesTable_FitTo_ScalesColumnsToThePrintableWidth()
    {
        var t = new LinesTable { X = 15, Columns = [new() { W = 50 }, new() { W = 30 }] };
        // Printable width is 210 minus 15 on each side, 180; the columns add up to 80, so each
        // scales by 2.25 and the 50 column becomes 112.5.
        t.FitTo(210);
        Assert.Equal(180, t.Width, 2);
        Assert.Equal(112.5, t.Columns[0].W, 2);

        // At X 101 the margins leave only 8 of the 210, and the table stays at the 50 its one
        // column gives.
        var narrow = new LinesTable { X = 101, Columns = [new() { W = 50 }] };
        narrow.FitTo(210);
        Assert.Equal(50, narrow.Width);
    }

    [Fact]
    public void Item_Cells_GroupsAndGaps()
    {
        // Groups holds entries that are not plain counts; the cells still number 13 and end at X +
        // W = 65.4, with a 1.5 gap after the first cell and none between the second and third.
        var cells = new Item { Type = "boxes", X = 10, W = 55.4, Count = 13, Groups = "1-4,5,x,2,1", Gap = 1.5 }.Cells().ToList();
        Assert.Equal(13, cells.Count);
        Assert.Equal(65.4, cells[^1].Right, 2);
        Assert.Equal(1.5, cells[1].X - cells[0].Right, 2);
        Assert.Equal(0, cells[2].X - cells[1].Right, 2);

        // Without Groups the last cell still ends at X + W = 40, even with Gap 5.
        var one = new Item { Type = "boxes", X = 0, W = 40, Count = 4, Gap = 5 }.Cells().ToList();
        Assert.Equal(40, one[^1].Right, 2);
    }

    [Fact]
    public void History_UndoRedo()
    {
        var h = new History();
        // The second Push of b repeats the top and is not stored twice. Undo takes the current
        // state and returns the one before it, keeping the passed state for redo. So two undos
        // reach a, the third returns null, Redo returns b, and c is still waiting until a new Push
        // clears it.
        h.Push("a"); h.Push("b"); h.Push("b");
        Assert.Equal("b", h.Undo("c"));
        Assert.Equal("a", h.Undo("b"));
        Assert.Null(h.Undo("a"));
        Assert.Equal("b", h.Redo("a"));
        Assert.True(h.CanRedo);
        h.Push("x");
        Assert.False(h.CanRedo);
    }

    [Fact]
    public void EnglishTable()
    {
        // The language is switched inside, so the finally restores Thai for tests that compare
        // Thai messages.
        try
        {
            Assert.True(L.Count > 480);
            L.Init("th");
            Assert.Equal("ดูตัวอย่าง", L.T("ดูตัวอย่าง"));
            L.Init("en");
            Assert.Equal("Preview", L.T("ดูตัวอย่าง"));
            Assert.Contains("3", L.F("ทดลองใช้ เหลือ {0} วัน", 3));
            // HasThai confirms the translated publish label holds no Thai characters.
            Assert.False(L.HasThai(L.T("เผยแพร่ไป Odoo")));
            // A string missing from the table comes back unchanged, even in English.
            Assert.Equal("ไม่มีในตาราง", L.T("ไม่มีในตาราง"));
        }
        finally { L.Init("th"); }
    }
}
