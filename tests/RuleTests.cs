/*
 * Tests the rules by calling them directly, with no window open. Release builds a valid
 * ReleaseData over small files in a per-instance folder. Each fault case changes exactly one thing
 * on a fresh pair of releases. The checkpoint tests write the real file at BatchRecovery.FilePath
 * and remove it with Complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>The rules the jobs rest on: batch validation, the release date, the checkpoint, the update manifest.</summary>
public class RuleTests
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "lorneza-rules-" + Guid.NewGuid().ToString("N"));

    public RuleTests() { Directory.CreateDirectory(folder); }

    ReleaseData Release(string title)
    {
        // Audio and cover are small text files. Their content only needs to exist, and the cover's
        // text is checked again after Create copies it.
        string audio = Path.Combine(folder, title + ".wav"), cover = Path.Combine(folder, title + ".jpg");
        File.WriteAllText(audio, "RIFF");
        File.WriteAllText(cover, "JPEG");
        return new ReleaseData { AudioPath = audio, CoverPath = cover, Title = title, Artist = "Luna", Composer = "Ana", Producer = "Beto", Performer = "Luna", ReleaseDate = ReleaseDatePolicy.Current };
    }

    [Fact]
    public void ValidateReleasesRefusesEachFaultAndPassesAGoodBatch()
    {
        // A valid batch returns null; any fault returns a message, and each case below is matched
        // by its leading words.
        Assert.Null(DittoWindow.ValidateReleases(new List<ReleaseData> { Release("Uno"), Release("Dos") }));
        // A title of " uno " clashes with "Uno", so titles are compared trimmed and without regard
        // to case. A performer of only spaces counts as missing, and a date one day before
        // ReleaseDatePolicy.Current is refused.
        var cases = new List<Tuple<Action<ReleaseData, ReleaseData>, string>>
        {
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => File.Delete(b.AudioPath), "Falta un archivo de audio"),
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => b.AudioPath = a.AudioPath, "La misma canción aparece dos veces"),
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => b.Title = " uno ", "Dos archivos producen el mismo título"),
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => b.CoverPath = null, "Falta la portada de “Dos”"),
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => b.Performer = " ", "Faltan título, artista o créditos en “Dos”"),
            Tuple.Create<Action<ReleaseData, ReleaseData>, string>((a, b) => b.ReleaseDate = ReleaseDatePolicy.Current.AddDays(-1), "La fecha de “Dos” debe respetar"),
        };
        foreach (var fault in cases)
        {
            // Fresh releases for every case keep earlier mutations, such as a deleted audio file,
            // from leaking into the next case.
            ReleaseData first = Release("Uno"), second = Release("Dos");
            fault.Item1(first, second);
            Assert.StartsWith(fault.Item2, DittoWindow.ValidateReleases(new List<ReleaseData> { first, second }));
        }
        Assert.Equal("No hay canciones en el lote.", DittoWindow.ValidateReleases(new List<ReleaseData>()));
    }

    [Fact]
    public void ReleaseDateIsTenDaysAfterTheDay()
    {
        // The time of day is dropped before ten days are added: 3 May 2025 at 18:40 becomes 13 May
        // 2025 at midnight.
        Assert.Equal(new DateTime(2025, 5, 13), ReleaseDatePolicy.ForDay(new DateTime(2025, 5, 3, 18, 40, 0)));
        Assert.Equal(DateTime.Today.AddDays(10), ReleaseDatePolicy.Current);
        ReleaseData late = Release("Tarde");
        // A time later on the release day itself is still accepted.
        late.ReleaseDate = ReleaseDatePolicy.Current.AddHours(23);
        Assert.Null(DittoWindow.ValidateReleases(new List<ReleaseData> { late }));
    }

    [Fact]
    public void CheckpointIsCreatedSavedLoadedAndCompleted()
    {
        var releases = new List<ReleaseData> { Release("Uno"), Release("Dos") };
        // Create writes the checkpoint at once and copies each cover into the Portadas folder,
        // named by position, so the second cover becomes "0002.jpg".
        BatchRecovery created = BatchRecovery.Create(releases, true);
        Assert.Equal(Path.Combine(BatchRecovery.Folder, "Portadas", "0002.jpg"), releases[1].CoverPath);
        Assert.Equal("JPEG", File.ReadAllText(releases[1].CoverPath));
        created.States[0] = "Completada";
        created.ActiveIndex = 1;
        created.ActiveUrl = "https://dashboard.dittomusic.com/releases/v2/7/builder/3";
        created.Save();
        BatchRecovery loaded = BatchRecovery.Load();
        // Untouched songs start as "Pendiente", and edits count only after Save.
        Assert.Equal(new[] { "Completada", "Pendiente" }, loaded.States);
        Assert.Equal(1, loaded.ActiveIndex);
        Assert.Equal(created.ActiveUrl, loaded.ActiveUrl);
        Assert.True(loaded.ExternalEdge);
        Assert.Equal("Dos", loaded.Releases[1].Title);
        // Complete deletes the file, after which Load finds nothing and returns null.
        loaded.Complete();
        Assert.False(File.Exists(BatchRecovery.FilePath));
        Assert.Null(BatchRecovery.Load());
    }

    [Fact]
    public void DamagedCheckpointIsRefused()
    {
        BatchRecovery saved = BatchRecovery.Create(new List<ReleaseData> { Release("Uno") }, false);
        // Read without calling Save, which shows that Create already wrote the file.
        string good = File.ReadAllText(BatchRecovery.FilePath);
        try
        {
            // The four damaged copies are: the file cut in half, an ActiveIndex past the single
            // release, two states for one release, and a different Version. Load must return null
            // for each one.
            foreach (string damaged in new[] { good.Substring(0, good.Length / 2), good.Replace("\"ActiveIndex\":0", "\"ActiveIndex\":1"),
                good.Replace("\"States\":[\"Pendiente\"]", "\"States\":[\"Pendiente\",\"Pendiente\"]"), good.Replace("\"Version\":1", "\"Version\":2") })
            {
                // Guards against a Replace that matched nothing, which would test the good file
                // instead of a damaged one.
                Assert.NotEqual(good, damaged);
                File.WriteAllText(BatchRecovery.FilePath, damaged);
                Assert.Null(BatchRecovery.Load());
            }
        }
        finally { saved.Complete(); }
    }

    [Fact]
    public void UpdateManifestIsValidatedField()
    {
        // A valid manifest has a three-part version, an https address on the expected host whose
        // file name carries that version, 64 hex characters of hash and a size in range.
        Func<UpdateInfo> good = () => new UpdateInfo { version = "3.4.0", url = "https://descargas.ixsatra.com/LorneZa-3.4.0-Setup.exe", sha256 = new string('a', 64), bytes = 5000000 };
        good().Validate();
        var faults = new List<Action<UpdateInfo>>
        {
            u => u.version = "3.4", u => u.version = "3.4.0.1", u => u.url = "http://descargas.ixsatra.com/LorneZa-3.4.0-Setup.exe",
            u => u.url = "https://otro.example/LorneZa-3.4.0-Setup.exe", u => u.url = "https://descargas.ixsatra.com:8443/LorneZa-3.4.0-Setup.exe",
            u => u.url = "https://user@descargas.ixsatra.com/LorneZa-3.4.0-Setup.exe", u => u.url = "https://descargas.ixsatra.com/LorneZa-3.3.0-Setup.exe",
            u => u.url = "https://descargas.ixsatra.com/LorneZa-3.4.0-Setup.exe#x", u => u.sha256 = new string('g', 64), u => u.sha256 = "abc",
            u => u.bytes = 1023, u => u.bytes = 67108865,
        };
        foreach (var fault in faults)
        {
            // A fresh manifest for each fault, so only one rule is broken at a time.
            UpdateInfo info = good();
            fault(info);
            Assert.Throws<InvalidDataException>(() => info.Validate());
        }
    }
}
