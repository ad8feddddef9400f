namespace CncController.App;

/// <summary>How far the link to Grbl has got.</summary>
public enum ConnectionStatus { Disconnected, WaitingForGrbl, Connected, Lost }

/// <summary>What happened while a program was running, in the order it happened.</summary>
public enum JobEventKind { CompressorBreak, Restart }

/// <summary>
/// The state of the LAN service, listed in the order it moves through.
/// </summary>
public enum LanState { Off, Starting, Running, Failed }

/// <summary>What the remote interface is doing.</summary>
public enum RemoteState { Off, Connecting, Connected, Failed }

/// <summary>The language the app's own screens are shown in (never the G-code).</summary>
public enum Language { Bosnian, English }
