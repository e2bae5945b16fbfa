namespace DormeVia.Host.Services;

public enum HostState { Offline, Connecting, Online }
