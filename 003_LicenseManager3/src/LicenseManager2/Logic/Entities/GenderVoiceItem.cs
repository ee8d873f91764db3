/*
 * One word in three gender forms, parsed from a "~"-separated row and written out with the
 * preferred form as key=value or tab-separated text.
 */
using System;
using System.Diagnostics;

namespace LicenseManager2.Logic.Entities;

[DebuggerDisplay("{SourceWord}~{ManWord}~{WomanWord}")]
public class GenderVoiceItem {
    public string SourceWord { get; set; }
    public string ManWord { get; set; }
    public string WomanWord { get; set; }

    public GenderVoiceItem(string sourceRow) {
        // Empty parts are dropped, so "a~~b~c" gives a, b, c; fewer than three parts throws.
        var words = sourceRow.Split(new [] { "~" }, StringSplitOptions.RemoveEmptyEntries);
        SourceWord = words[0];
        ManWord = words[1];
        WomanWord = words[2];
    }

    public string ToExportRow(bool isManPreferred) {
        return $"{SourceWord}={(isManPreferred ? ManWord : WomanWord)}";
    }
    
    public string ToCombinedRow(bool isManPreferred) {
        return $"{SourceWord}\t{(isManPreferred ? ManWord : WomanWord)}";
    }
}
