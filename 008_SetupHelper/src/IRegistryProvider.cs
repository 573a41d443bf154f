/// <summary>
/// Declares two lookups, each taking a subkey and a value name and returning a string.
/// </summary>
public interface IRegistryProvider
{
    string GetCUValue(string subKey, string valueName);
    string GetLMValue(string subKey, string valueName);
}
