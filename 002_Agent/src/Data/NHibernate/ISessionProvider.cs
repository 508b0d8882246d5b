/*
 * Contract for opening NHibernate sessions, regular or stateless, and for clearing caches.
 */
namespace Agent.Data.NHibernate;

public interface ISessionProvider
{
    global::NHibernate.ISession OpenSession();
    global::NHibernate.IStatelessSession OpenStatelessSession();
    void ClearQueryCache();
    void EvictAll();
}
