// Stand-in for Octopus.CoreUtilities: an optional value, with the members the parts call.
namespace Octopus.CoreUtilities
{
    public class Maybe<T>
    {
        readonly T value;

        readonly bool hasValue;

        Maybe(bool hasValue, T value)
        {
            this.hasValue = hasValue;
            this.value = value;
        }

        public static Maybe<T> Some(T value) => new Maybe<T>(true, value);
        public static Maybe<T> None => new Maybe<T>(false, default);

        public TResult SelectValueOr<TResult>(System.Func<T, TResult> selector, TResult otherwise)
        {
            return hasValue ? selector(value) : otherwise;
        }

        public T SomeOr(T otherwise)
        {
            return hasValue ? value : otherwise;
        }
    }
}
