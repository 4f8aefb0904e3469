// Stand-in for the Radical framework's validation services (Topics.Radical.Windows.Presentation.Services.Validation).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using Topics.Radical.Windows.Presentation.ComponentModel;

namespace Topics.Radical.Windows.Presentation.Services.Validation
{
    public enum RuleEvaluation
    {
        Failed,
        Succeeded
    }

    public class ValidationContext<T>
    {
        internal ValidationContext(T entity)
        {
            this.Entity = entity;
        }

        public T Entity { get; private set; }
    }

    /// <summary>
    /// A set of rules, each on one property of T with the message it gives when it fails.
    /// </summary>
    public interface IValidator<T>
    {
        IValidator<T> AddRule(Expression<Func<T, object>> property, Func<ValidationContext<T>, RuleEvaluation> rule, string errorMessage);

        /// <summary>
        /// The failed rules as (property name, message) pairs.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> Validate(T entity);
    }

    public class ValidatorBaseFactory
    {
        public IValidator<T> CreateValidator<T>()
        {
            return new RuleValidator<T>();
        }

        private sealed class RuleValidator<T> : IValidator<T>
        {
            private readonly List<Tuple<string, Func<ValidationContext<T>, RuleEvaluation>, string>> rules = new List<Tuple<string, Func<ValidationContext<T>, RuleEvaluation>, string>>();

            public IValidator<T> AddRule(Expression<Func<T, object>> property, Func<ValidationContext<T>, RuleEvaluation> rule, string errorMessage)
            {
                this.rules.Add(Tuple.Create(PropertyNames.Of(property), rule, errorMessage));
                return this;
            }

            public IEnumerable<KeyValuePair<string, string>> Validate(T entity)
            {
                var context = new ValidationContext<T>(entity);
                return this.rules
                    .Where(r => r.Item2(context) == RuleEvaluation.Failed)
                    .Select(r => new KeyValuePair<string, string>(r.Item1, r.Item3))
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Keeps the errors of the last validation by property name; the subclass finds them.
    /// </summary>
    public abstract class AbstractValidationService : IValidationService
    {
        private static readonly ILookup<string, string> noErrors = new string[0].ToLookup(e => e);
        private ILookup<string, string> errors = noErrors;

        public bool Validate()
        {
            var found = this.FindErrors().ToLookup(f => f.Key, f => f.Value);
            this.errors = found;
            return found.Count == 0;
        }

        public IEnumerable<string> InvalidProperties
        {
            get { return this.errors.Select(g => g.Key).ToArray(); }
        }

        public IEnumerable<string> GetPropertyErrors(string propertyName)
        {
            return this.errors[propertyName ?? string.Empty].ToArray();
        }

        public void Reset()
        {
            this.errors = noErrors;
        }

        /// <summary>
        /// The failures as (property name, message) pairs.
        /// </summary>
        protected abstract IEnumerable<KeyValuePair<string, string>> FindErrors();
    }

    /// <summary>
    /// Validates the entity with the rules of a validator built by ValidatorBaseFactory.
    /// </summary>
    public class EntityValidationService<T> : AbstractValidationService
    {
        private readonly T entity;
        private readonly IValidator<T> validator;

        public EntityValidationService(T entity, IValidator<T> validator)
        {
            this.entity = entity;
            this.validator = validator;
        }

        protected override IEnumerable<KeyValuePair<string, string>> FindErrors()
        {
            return this.validator.Validate(this.entity);
        }
    }

    /// <summary>
    /// Validates the entity with the System.ComponentModel.DataAnnotations attributes on its
    /// properties.
    /// </summary>
    public class DataAnnotationValidationService<T> : AbstractValidationService
    {
        private readonly T entity;

        public DataAnnotationValidationService(T entity)
        {
            this.entity = entity;
        }

        protected override IEnumerable<KeyValuePair<string, string>> FindErrors()
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(this.entity, new ValidationContext(this.entity, null, null), results, true);

            return from result in results
                   from member in result.MemberNames.DefaultIfEmpty(string.Empty)
                   select new KeyValuePair<string, string>(member, result.ErrorMessage);
        }
    }

    /// <summary>
    /// Always valid: the service of view models that declare none.
    /// </summary>
    internal sealed class NullValidationService : AbstractValidationService
    {
        protected override IEnumerable<KeyValuePair<string, string>> FindErrors()
        {
            return Enumerable.Empty<KeyValuePair<string, string>>();
        }
    }
}
