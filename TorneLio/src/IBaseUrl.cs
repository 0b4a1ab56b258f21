/*
 * Abstract pair of URL getters, embedded and local, implemented by subclasses.
 */
namespace TorneLio
{
    public abstract class IBaseUrl
    {
        public abstract string GetEmbededUrl();
        public abstract string GetLocalUrl();
    }
}
