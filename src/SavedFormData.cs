/*
 * Plain container of public release-detail fields (credits, label, stores, genre, language, style,
 * browser mode), all strings except the DateTime release date.
 */
using System;

internal sealed class SavedFormData
{
    public string Version;
    public string Artist;
    public string Composer;
    public string Producer;
    public string Performer;
    public string Label;
    public string Stores;
    public string Genre;
    public string Language;
    public string ExplicitLyrics;
    public string Published;
    public DateTime ReleaseDate;
    public string Style;
    public string BrowserMode;
}
