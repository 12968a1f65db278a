// Stands in for the game library's three-part callback result (Comfort.Common.Result<T1, T2, T3>): the values a finished
// operation reports, or its error.
namespace Comfort.Common
{
    public struct Result<T1, T2, T3>
    {
        public T1 Value0;
        public T2 Value1;
        public T3 Value2;
        public string Error;

        public bool Succeed => string.IsNullOrEmpty(Error);
    }
}
