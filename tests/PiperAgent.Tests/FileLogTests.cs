namespace PiperAgent.Tests;

public sealed class FileLogTests
{
    [Fact]
    public void Each_entry_is_one_line_with_CR_and_LF_flattened()
    {
        using var temp = new TempLog();

        temp.Log.Info("riga uno\r\nriga due");
        temp.Log.Error("fine");

        var lines = File.ReadAllLines(temp.TodayPath);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" INFO  riga uno  riga due", lines[0]);
        Assert.EndsWith(" ERROR fine", lines[1]);
    }

    [Fact]
    public void Past_1_MB_the_day_file_gets_one_notice_and_then_nothing()
    {
        using var temp = new TempLog();
        File.WriteAllText(temp.TodayPath, new string('x', 1024 * 1024 + 1) + Environment.NewLine);

        temp.Log.Info("prima");
        temp.Log.Info("seconda");

        var added = File.ReadAllLines(temp.TodayPath).Skip(1).ToArray();
        Assert.Single(added);
        Assert.EndsWith("Log del giorno oltre il limite: le prossime righe non vengono scritte.", added[0]);
    }

    [Fact]
    public void Files_older_than_seven_days_are_deleted()
    {
        using var temp = new TempLog();
        string Old(int days)
        {
            var path = Path.Combine(temp.Dir, $"agent-{DateTime.Now.AddDays(-days):yyyyMMdd}.log");
            File.WriteAllText(path, "vecchio");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }
        var week = Old(8);
        var recent = Old(3);

        temp.Log.Info("oggi");

        Assert.False(File.Exists(week));
        Assert.True(File.Exists(recent));
    }
}
