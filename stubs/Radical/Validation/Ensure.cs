// Stand-in for the Radical framework's argument checks (Topics.Radical.Validation.Ensure).
using System;
using System.Linq.Expressions;

namespace Topics.Radical.Validation
{
    public static class Ensure
    {
        public static IEnsure<T> That<T>(T obj)
        {
            return new Ensurer<T>(obj);
        }
    }

    /// <summary>
    /// Each check runs when called and throws at once when it fails, using the message set so far.
    /// </summary>
    public interface IEnsure<T>
    {
        IEnsure<T> Named(Expression<Func<T>> name);

        IEnsure<T> WithMessage(string message);

        IEnsure<T> IsNotNull();

        IEnsure<T> IsTrue(Func<T, bool> predicate);
    }

    internal sealed class Ensurer<T> : IEnsure<T>
    {
        private readonly T obj;
        private string name;
        private string message;

        public Ensurer(T obj)
        {
            this.obj = obj;
        }

        public IEnsure<T> Named(Expression<Func<T>> name)
        {
            this.name = PropertyNames.Of(name);
            return this;
        }

        public IEnsure<T> WithMessage(string message)
        {
            this.message = message;
            return this;
        }

        public IEnsure<T> IsNotNull()
        {
            if (this.obj == null)
            {
                throw this.message == null ? new ArgumentNullException(this.name) : new ArgumentNullException(this.name, this.message);
            }

            return this;
        }

        public IEnsure<T> IsTrue(Func<T, bool> predicate)
        {
            if (!predicate(this.obj))
            {
                throw new ArgumentException(this.message, this.name);
            }

            return this;
        }
    }
}
