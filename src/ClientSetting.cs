namespace Pelremex.Shared.Repository;

/// <summary>
/// Both addresses are read by AddPelremexRepository; EnvironmentProduction picks which one becomes
/// the base URL.
/// </summary>
public class ClientSetting
{
    public bool EnvironmentProduction { get; set; }

    public Address Address { get; set; } = new();
}

public class Address
{
    public string? Production { get; set; }

    public string? Development { get; set; }
}
