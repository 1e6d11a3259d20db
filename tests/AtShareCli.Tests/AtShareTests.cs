/*
 * Runs the built atshare.exe under mono with random 50,000-byte files, then checks its exit code,
 * its standard output and the files copied into the folder named by ATSHARE_TARGET. Each test gets
 * fresh temp folders from the field initializers.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

// Starts the built atshare.exe under mono, as ATCapture starts it.
public class AtShareTests
{
  readonly string target = Directory.CreateTempSubdirectory().FullName;
  readonly string clip = Media("clip.mp4"), shot = Media("shot.png");

  static string Media(string name)
  {
    var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
    File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(50000));
    return path;
  }

  // target plays the app picked in the pane; null dismisses the pane.
  static (int code, string output) Run(string target, params string[] args)
  {
    var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
    // The path climbs five levels from the test output folder to the CLI's Debug net48 build, so
    // that build must exist before the tests run.
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../../src/AtShareCli/bin/Debug/net48/atshare.exe"));
    args.ToList().ForEach(start.ArgumentList.Add);
    start.Environment["ATSHARE_TARGET"] = target;
    using var process = Process.Start(start)!;
    // Reading all output before WaitForExit keeps a full output pipe from stalling the child.
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output);
  }

  [Fact]
  public void SharesFilesToThePickedTarget()
  {
    var (code, output) = Run(target, "Holiday clip", clip, shot);
    Assert.Equal(0, code);
    Assert.Contains("Holiday clip", output);
    Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(Path.Combine(target, "clip.mp4")));
    Assert.Equal(File.ReadAllBytes(shot), File.ReadAllBytes(Path.Combine(target, "shot.png")));
  }

  [Fact]
  public void DismissedPaneSharesNothing()
  {
    // With no target folder, Deliver returns before copying or printing, so the output stays
    // empty.
    var (code, output) = Run(null, "Holiday clip", clip);
    Assert.Equal(0, code);
    Assert.Empty(output);
  }

  [Fact]
  public void BadArgumentsExitTwo()
  {
    Assert.Equal(2, Run(target, "Holiday clip").code);
    Assert.Equal(2, Run(target, "Holiday clip", clip, clip + ".gone").code);
    Assert.Empty(Directory.GetFiles(target));
  }
}
