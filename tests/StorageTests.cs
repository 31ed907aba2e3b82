/*
 * Checks the stores on disk and their limits: the per-voice name catalogs, the identity file with
 * one name per voice, the per-name conversation histories, the companion memory file with its
 * generation counter, and the context builder that picks companion entries for a prompt. Each
 * store writes into a Scratch folder. Several tests reopen the same path with a fresh instance to
 * show what was saved. Refused writes either throw or return false, and the data stored earlier
 * stays readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class StorageTests
{
    [Fact]
    public void NameCatalogsLoadAsTheProgramUsesThem()
    {
        foreach (string voice in new[] { "nuri", "flitz" })
        {
            // Both voices have exactly 2048 catalog names.
            Assert.Equal(2048, Os1NameCatalog.CountFor(voice));
            string[] first = Os1NameCatalog.CandidatesFor(voice), second = Os1NameCatalog.CandidatesFor(voice);
            // The names are unique even when case is ignored.
            Assert.Equal(2048, first.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Equal(first.OrderBy(n => n, StringComparer.Ordinal), second.OrderBy(n => n, StringComparer.Ordinal));
            // Two calls give the same set of names (equal once sorted) in a different order.
            Assert.NotEqual(first, second);
            // Every catalog name also passes the identity name check.
            Assert.All(first, name => Assert.True(Os1Identity.IsName(name)));
        }
        // Lookup ignores case but is per voice: Emma is in nuri's list and not in flitz's.
        Assert.True(Os1NameCatalog.Contains("nuri", "EMMA"));
        Assert.True(Os1NameCatalog.Contains("flitz", "jacob"));
        Assert.False(Os1NameCatalog.Contains("flitz", "Emma"));
        Assert.False(Os1NameCatalog.Contains("nuri", "Samantha"));
    }

    [Fact]
    public void IdentityKeepsOneCheckedNamePerVoice()
    {
        Assert.True(Os1Identity.IsName("Anna-Lena"));
        // A single letter, a space inside the name, "nURI" and Samantha (which neither catalog
        // holds) are all refused.
        Assert.False(Os1Identity.IsName("A"));
        Assert.False(Os1Identity.IsName("Anna Lena"));
        Assert.False(Os1Identity.IsName("nURI"));
        Assert.False(Os1Identity.IsName("Samantha"));
        // The name is read only from the full introduction; the bare "Ich heiße Emma." and an
        // introduction naming Flitz give null.
        Assert.Equal("Emma", Os1Identity.ReadIntroduction("Hallo! Da bin ich. Ich heiße Emma. Schön, dich kennen zu lernen."));
        Assert.Null(Os1Identity.ReadIntroduction("Hallo. Ich heiße Emma."));
        Assert.Null(Os1Identity.ReadIntroduction("Hallo. Da bin ich. Ich heiße Flitz. Schön, dich kennenzulernen."));
        using (var scratch = new Scratch())
        {
            var identity = new Os1Identity(scratch["identity.json"]);
            Assert.Equal("Emma", identity.RememberFromCatalog("nuri", "Emma"));
            // The first stored name stays: Remember returns the existing Emma and ignores Olivia.
            Assert.Equal("Emma", identity.Remember("nuri", "Olivia"));
            Assert.True(identity.IsFromCatalog("nuri"));
            // Replacing needs the current name as the expected old one, else IOException; a
            // replacement outside the catalog throws ArgumentException.
            Assert.Throws<IOException>(() => identity.ReplaceFromCatalog("nuri", "Olivia", "Sophia"));
            Assert.Throws<ArgumentException>(() => identity.ReplaceFromCatalog("nuri", "Emma", "Zorblax"));
            Assert.Equal("Sophia", identity.ReplaceFromCatalog("nuri", "Emma", "Sophia"));
            // A fresh instance on the same file reads the replacement, so the change reached the
            // disk.
            Assert.Equal("Sophia", new Os1Identity(scratch["identity.json"]).GetName("nuri"));
            Assert.Null(identity.GetName("flitz"));
        }
    }

    static List<Os1ConversationMemory.Turn> Turns(int count, int length = 10)
    {
        // Roles alternate between user and assistant, starting with user, and each text is length
        // copies of x.
        return Enumerable.Range(0, count).Select(i => new Os1ConversationMemory.Turn { Role = i % 2 == 0 ? "user" : "assistant", Text = new string('x', length) }).ToList();
    }

    [Fact]
    public void ConversationMemoryIsBoundToVoiceAndName()
    {
        using (var scratch = new Scratch())
        {
            var memory = new Os1ConversationMemory(scratch["memory"]);
            var turns = Turns(2);
            turns[0].Text = "Ich war\nwandern.";
            Assert.True(memory.Remember("nuri", "Anna", turns));
            // The name lookup trims spaces and ignores case, and the stored newline comes back
            // intact.
            var read = memory.Read("nuri", " anna ");
            Assert.Equal(turns.Select(t => t.Role + t.Text), read.Select(t => t.Role + t.Text));
            Assert.Empty(memory.Read("flitz", "Anna"));
            // 25 turns and one turn of 2001 characters are refused, and so are 9 turns of 1800
            // (16200 in total) even though each turn alone is short enough.
            Assert.False(memory.Remember("nuri", "Anna", Turns(25)));
            Assert.False(memory.Remember("nuri", "Anna", Turns(1, 2001)));
            Assert.False(memory.Remember("nuri", "Anna", Turns(9, 1800)));
            // A 41-character name and a system role are refused too, and none of these failed
            // writes touches the two turns stored for Anna.
            Assert.False(memory.Remember("nuri", new string('a', 41), turns));
            Assert.False(memory.Remember("nuri", "Anna", new[] { new Os1ConversationMemory.Turn { Role = "system", Text = "x" } }));
            Assert.Equal(2, memory.Read("nuri", "Anna").Count);
            // A history copied under another name's file reads as empty.
            string[] before = Directory.GetFiles(scratch["memory"], "*.bin");
            Assert.True(memory.Remember("nuri", "Bob", Turns(1)));
            string bob = Directory.GetFiles(scratch["memory"], "*.bin").Except(before).Single();
            // Bob's file now holds Anna's bytes; these fail Bob's check and read as empty, while
            // Anna's own file still reads.
            File.Copy(before.Single(), bob, true);
            Assert.Empty(memory.Read("nuri", "Bob"));
            Assert.Equal(2, memory.Read("nuri", "Anna").Count);
            Assert.True(memory.Forget("nuri", "Anna"));
            Assert.Empty(memory.Read("nuri", "Anna"));
        }
    }

    [Fact]
    public void CompanionMemoryGuardsGenerationsLimitsAndItsFile()
    {
        using (var scratch = new Scratch())
        {
            var companion = new Os1CompanionMemory(scratch["companion"]);
            var profile = companion.CreateProfile("Anna");
            // A save is refused before SetPreferences has run.
            Assert.Throws<InvalidOperationException>(() => companion.SaveEntry(profile.Id, 1, null, "preference", "mag Tee", null, "open"));
            // Each successful write raises the generation by one, and the caller must pass the
            // current value: 1 works here and is stale afterward.
            profile = companion.SetPreferences(profile.Id, 1, true, true, "familiar");
            Assert.Throws<InvalidOperationException>(() => companion.SetPreferences(profile.Id, 1, false, false, "reserved"));
            Assert.Throws<InvalidOperationException>(() => companion.WithProfile(profile.Id, 1, state => state));
            // Text over 500 characters is refused, and so is this valid-until stamp with a +01:00
            // offset.
            Assert.Throws<ArgumentException>(() => companion.SaveEntry(profile.Id, 2, null, "preference", new string('a', 501), null, "open"));
            Assert.Throws<ArgumentException>(() => companion.SaveEntry(profile.Id, 2, null, "preference", "x", "2030-01-01T00:00:00+01:00", "open"));
            profile = companion.SaveEntry(profile.Id, 2, null, "event", "Prüfung", "2020-01-01T00:00:00Z", "open");
            profile = companion.SaveEntry(profile.Id, 3, null, "preference", "mag Tee", null, "open");
            // The writes at generations 2, 3 and 4 leave the profile at generation 5.
            profile = companion.SaveEntry(profile.Id, 4, null, "project", "Garten", null, "done");
            // Only the open preference is active: the event's valid-until time has passed and the
            // project is done.
            Assert.Equal(new[] { "mag Tee" }, companion.GetActiveEntries(profile.Id, DateTime.UtcNow).Select(e => e.Text));
            for (int i = 1; i < Os1CompanionMemory.MaximumProfiles; i++) companion.CreateProfile("P" + i);
            // MaximumProfiles includes the Anna profile, so one more create is refused.
            Assert.Throws<InvalidOperationException>(() => companion.CreateProfile("Zu viel"));
            Assert.Equal(5, new Os1CompanionMemory(scratch["companion"]).GetSnapshot(profile.Id).Generation);
            // The file only opens in its own folder, and a damaged file is refused, not reset.
            Directory.CreateDirectory(scratch["moved"]);
            File.Copy(scratch["companion/companion.bin"], scratch["moved/companion.bin"]);
            // A byte-identical copy fails to open in another folder, so the file is bound to its
            // folder.
            Assert.Throws<IOException>(() => new Os1CompanionMemory(scratch["moved"]).ListProfiles());
            File.WriteAllBytes(scratch["companion/companion.bin"], new byte[] { 1, 2, 3 });
            Assert.Throws<IOException>(() => companion.ListProfiles());
            // Garbage bytes make reads and writes throw instead of starting a new file.
            Assert.Throws<IOException>(() => companion.CreateProfile("Neu"));
        }
    }

    static Os1CompanionMemory.Entry Entry(int minute, string text = "Eintrag", string status = "open", string validUntil = null, string supersedes = null)
    {
        // Every stamp falls on one fixed day at the given minute, so a higher minute means a newer
        // entry; the minute is also appended to the text.
        string stamp = new DateTime(2026, 1, 1, 0, minute, 0, DateTimeKind.Utc).ToString("o");
        return new Os1CompanionMemory.Entry { Id = Guid.NewGuid().ToString("D"), Kind = "preference", Text = text + minute, CreatedUtc = stamp,
            UpdatedUtc = stamp, Status = status, ValidUntilUtc = validUntil, Supersedes = supersedes, UserConfirmed = true };
    }

    [Fact]
    public void ContextSelectsTheNewestActiveEntriesWithinItsCap()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        // Entries 1 to 11 are open, entry 20 supersedes 11, entry 30 is done, and entry 40 expired
        // before now.
        var entries = Enumerable.Range(1, 11).Select(i => Entry(i)).ToList();
        entries.Add(Entry(20, supersedes: entries[10].Id));
        entries.Add(Entry(30, status: "done"));
        entries.Add(Entry(40, validUntil: "2026-05-01T00:00:00.0000000Z"));
        var context = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Os1CompanionContext.BuildContext("familiar", entries, now));
        var selected = ((object[])context["entries"]).Cast<IDictionary<string, object>>().Select(e => (string)e["text"]).ToArray();
        // Superseded, done and expired entries drop out, which leaves 11 (1 to 10 and 20); the 8
        // newest are kept, newest first.
        Assert.Equal(new[] { "Eintrag20", "Eintrag10", "Eintrag9", "Eintrag8", "Eintrag7", "Eintrag6", "Eintrag5", "Eintrag4" }, selected);
        // Only eligible entries cut by the cap are counted: 1, 2 and 3.
        Assert.Equal(3, context["omittedCount"]);
        Assert.Equal("familiar", context["familiarity"]);
        var longEntries = Enumerable.Range(1, 10).Select(i => Entry(i, new string('x', 480))).ToList();
        string capped = Os1CompanionContext.BuildContext("intimate", longEntries, now);
        context = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(capped);
        // Ten 480-character entries do not all fit under MaximumCharacters; the ones cut are
        // counted in omittedCount.
        Assert.True(capped.Length <= Os1CompanionContext.MaximumCharacters);
        Assert.Equal(10 - ((object[])context["entries"]).Length, context["omittedCount"]);
        // "intimate" is not kept and comes back as reserved.
        Assert.Equal("reserved", context["familiarity"]);
    }
}
