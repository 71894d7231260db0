/*
 * Common abstract base for product types, such as SoloSam.
 */
namespace EOLTester
{
    public abstract class Product
    {
        protected Product()
        {
        }
    }
}
