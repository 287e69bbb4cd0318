namespace Shared.Client.Vpn;

/// The VPN driver failed in a way that ends the session.
public class VpnDriverMalfunctionException(string message) : Exception(message);
