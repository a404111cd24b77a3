// Stand-in of the server core: the validator contracts the importers take, and a validator for any document.
using FluentValidation;
using Nevermore;
using Nevermore.Contracts;

namespace Octopus.Core.Validation
{
    public interface IDocumentValidator<T> : IValidator<T>
    {
    }

    /// <summary>
    /// Implemented by validators that query the store; they are handed the transaction before use.
    /// </summary>
    public interface IValidatorContext
    {
        IRelationalTransaction RelationalTransaction { set; }
    }

    /// <summary>
    /// Checks what holds for every document: a named document must have a non-empty Name.
    /// </summary>
    public class DocumentValidator<T> : AbstractValidator<T>, IDocumentValidator<T>
    {
        public DocumentValidator()
        {
            RuleFor(document => ((IDocument) document).Name)
                .NotEmpty()
                .OverridePropertyName("Name")
                .When(document => document is IDocument);
        }
    }
}
