/*
 * Empty abstract base for options that DBStore passes last to worker constructors.
 */
namespace GallaTor.Data
{
    public abstract class DBWorkerOptions
    {
        protected DBWorkerOptions()
        {
        }
    }
}
