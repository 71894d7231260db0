namespace EOLTester
{
    public abstract class Product
    {
        protected Product()
        {
        }
    }
    
    class List<T1, T2>
    {
    }
}
