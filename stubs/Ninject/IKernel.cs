// Stand-in for Ninject's kernel, which the NuGet registry here does not serve. Z.Core calls no
// member of it; IDependencyRegistrar only names the type.
namespace Ninject
{
    public interface IKernel
    {
    }
}
