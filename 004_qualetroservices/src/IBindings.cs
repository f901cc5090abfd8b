/*
 * Declares stored listener bindings: add, update and delete by record number, and lookup by
 * protocol or service type.
 */
namespace qualetro.services
{
    public interface IBindings
    {
        Task AddBindingAsync (Binding binding);

        Task DeleteBindingAsync (int recNo);

        List<Binding> GetBindingsByProtocol (ServerProtocols protocol);

        List<Binding> LoadBindings (string serviceType);

        Task UpdateBindingAsync (Binding binding);
    }
}
