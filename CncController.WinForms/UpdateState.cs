/*
 * Names the four states an update can be in.
 */
namespace CncController.WinForms;

public enum UpdateState { None, Available, Downloading, Failed }
