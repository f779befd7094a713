namespace Quavenia.Client;

using Godot;

/// <summary>
/// A client for the progression play run. Before starting, it reads the
/// host's port from the file the play launcher writes and hands it on
/// through the QUAVENIA_PORT environment variable.
/// </summary>
public partial class ProgressionTestClient : ClientMain
{
    public override void _Ready()
    {
        var portPath = ProjectSettings.GlobalizePath("res://../../artifacts/m05/play-port.txt");
        if (!System.IO.File.Exists(portPath))
        {
            GD.PrintErr("Run the progression play launcher first.");
            GetTree().Quit(2);
            return;
        }

        System.Environment.SetEnvironmentVariable(
            "QUAVENIA_PORT", System.IO.File.ReadAllText(portPath).Trim());

        base._Ready();
    }
}
