// Stand-in for the EndPointGen library: only the marker attribute the Pages repositories carry.
// It names the contract a repository implements and does nothing at run time.
namespace EndPointGen;

[AttributeUsage(AttributeTargets.Class)]
public sealed class AsRepositoryAttribute : Attribute
{
    public Type ContractAssembly { get; set; }
}
