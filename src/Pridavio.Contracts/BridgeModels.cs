/*
 * Defines shared enums naming mouse click kinds, platform capabilities and text landing results.
 */
using System.Text.Json.Serialization;
namespace Pridavio.Contracts;
public enum MouseClickAction { Down, Up, Click, DoubleClick }
/// <summary>
/// Values count up from zero, so reordering members renumbers them.
/// </summary>
public enum PlatformCapability { Mouse, Keyboard, Clipboard, ScreenCapture, WindowManagement, Accessibility, Ocr, AppLaunch, BrowserCdp, ScreenRecording, HoverSweep, NativeDialogs, DesktopIcons }
public enum TextLandingStatus { Match, TruncatedMatch, Miss }
