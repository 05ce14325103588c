using Ninject;

namespace Z.Core.DependencyInjection
{
    /// <summary>
    /// Dependency registrar interface
    /// </summary>
    public interface IDependencyRegistrar
    {
        /// <summary>
        /// Register services and interfaces
        /// </summary>
        /// <param name="kernel">Container manager</param>
        void Register(IKernel kernel);
    }
}
