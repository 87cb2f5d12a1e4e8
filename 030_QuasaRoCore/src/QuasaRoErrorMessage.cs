/*
 * Error identifiers. The two aliases share the numeric values of ConsentUserDuplicateEmail and
 * FileTypeValidationError, so each alias compares equal to its original.
 */
namespace QuasaRo.Core
{
    public enum QuasaRoErrorMessage
    {
        ConsentUserDuplicateEmail,
        FileTypeValidationError,
        AgreementSaveError,

        ConsentUserAlreadyExists = ConsentUserDuplicateEmail,
        FileTypeCouldNotBeVerified = FileTypeValidationError,
        GeneralError,
        InvalidArguments,
        InvalidFile,
        VAULT_NOT_FOUND

    }
}
