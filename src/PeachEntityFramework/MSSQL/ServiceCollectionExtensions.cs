/*
 * Registers a context service and one scoped repository for each entity table the context
 * interface exposes. Reflection over TContextInterface's public instance properties finds those
 * typed as Table<X>. Each such property maps IRepository<X> to Repository<X, TContextInterface>,
 * so every repository receives the context resolved through the interface.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PeachEntityFramework.Core;
using System.Reflection;

namespace PeachEntityFramework.MSSQL
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddPeachRepositories<TContextInterface, TContext>(
            this IServiceCollection services)
            where TContextInterface : class, IDBContextProvider
            where TContext : class, TContextInterface
        {
            // TryAddScoped leaves any earlier registration of the interface in place.
            services.TryAddScoped<TContextInterface, TContext>();

            var interfaceType = typeof(TContextInterface);

            // For an interface type, properties declared only on its base interfaces are not
            // returned here.
            foreach (var property in interfaceType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (IsTableProperty(property.PropertyType))
                {
                    // Table<> has one type argument, so index 0 is the entity, e.g. a Table<Order>
                    // property yields Order.
                    var tableEntityType = property.PropertyType.GetGenericArguments()[0];

                    var repositoryInterfaceType = typeof(IRepository<>).MakeGenericType(tableEntityType);
                    var repositoryImplType = typeof(Repository<,>)
                        .MakeGenericType(tableEntityType, interfaceType);

                    services.AddScoped(repositoryInterfaceType, repositoryImplType);
                }
            }

            return services;
        }

        private static bool IsTableProperty(Type propertyType)
        {
            // Only the closed Table<> itself matches; a property typed as a subclass of Table<X>
            // is skipped.
            return propertyType.IsGenericType &&
                   propertyType.GetGenericTypeDefinition() == typeof(Table<>);
        }
    }
}
