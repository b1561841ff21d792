namespace Belrorex.Flock.Modules.Comms;

/// <summary>How a synthetic person is reached: postal address, phone and e-mail.</summary>
public sealed record ContactDetails(string Street, string City, string State, string Zip, string Phone, string Email);
