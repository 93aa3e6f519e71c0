/*
 * Checks FileIcons.ProgramOf, which turns a command line into the program file it starts: a quoted
 * path with switches after it, the same path written through a %NAME% environment variable, and an
 * empty result for an unknown bare name or an empty command.
 */
using QuameRa.App;

namespace QuameRa.Tests;

/// <summary>The shared App rules that run without WPF: the program a command line starts.</summary>
public class AppSharedTests
{
    [Fact]
    public void Program_of_a_command_is_its_file_with_environment_names_expanded()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var tool = Path.Combine(folder.FullName, "my tool.exe");
            File.WriteAllText(tool, "");
            Environment.SetEnvironmentVariable("QUAMERA_TEST_FOLDER", folder.FullName);

            Assert.Equal(tool, FileIcons.ProgramOf($"\"{tool}\" /background"));
            Assert.Equal(tool, FileIcons.ProgramOf($"\"%QUAMERA_TEST_FOLDER%{Path.DirectorySeparatorChar}my tool.exe\" -x"));
            Assert.Equal("", FileIcons.ProgramOf("no-such-program-anywhere --quiet"));
            Assert.Equal("", FileIcons.ProgramOf(""));
        }
        finally
        {
            // The variable is cleared so it does not outlive the test in this process.
            Environment.SetEnvironmentVariable("QUAMERA_TEST_FOLDER", null);
            folder.Delete(true);
        }
    }
}
