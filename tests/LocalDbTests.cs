using System;
using System.Collections.Generic;
using TorsaTor;
using Xunit;

public class LocalDbTests
{
    // The sequence Program's dbtest switch runs, through SQLite (App.config's dllmap).
    [Fact]
    public void SaveCountArchiveAndMergeFollowTheStoreRules()
    {
        Assert.True(LocalDb.Available);
        string uid = "t-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        List<Ticket> list = new List<Ticket>();
        for (int i = 0; i < 5; i++)
        {
            Ticket t = new Ticket();
            t.Code = "T" + i; t.PlanName = "Test"; t.Price = 100 * i;
            t.CreatedAt = Mkt.NowMs() - (long)i * 60L * 86400000L;
            list.Add(t);
        }
        Assert.True(LocalDb.SaveAll(uid, list));
        Assert.Equal(5, LocalDb.Count(uid));
        Assert.Equal(5, LocalDb.Load(uid).Count);
        List<LocalDb.OldVoucher> olds = LocalDb.OldUnused(uid, Mkt.NowMs() - 90L * 86400000L);
        Assert.Equal(3, olds.Count);
        LocalDb.Archive(uid, olds, "test");
        Assert.Equal(2, LocalDb.Count(uid));
        Assert.Equal(3, LocalDb.ArchiveCount(uid));
        // Merge takes the router's snapshot as the truth: T1, absent from it, is dropped.
        Assert.True(LocalDb.Merge(uid, new List<Ticket> { list[0] }));
        Assert.Equal(1, LocalDb.Count(uid));
    }
}
