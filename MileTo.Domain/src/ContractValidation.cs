/*
 * Checks a contract's fields against fixed rules and returns every broken rule as a Spanish
 * message. It does not stop at the first failure, so an empty list means the contract passed.
 */
namespace MileTo;

public static class ContractValidation
{
    /// <summary>
    /// The contract must not be null, because the first check reads its properties directly.
    /// </summary>
    public static List<string> Validate(Contract contract)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(contract.VisibleNumber))
        {
            errors.Add("El número visible de contrato es requerido.");
        }

        if (string.IsNullOrWhiteSpace(contract.Title))
        {
            errors.Add("El título del contrato es requerido.");
        }

        if (contract.OriginalAmount < 0)
        {
            errors.Add("El monto original no puede ser negativo.");
        }

        if (contract.TaxAmount < 0)
        {
            errors.Add("El monto de impuestos no puede ser negativo.");
        }

        // Equal start and end dates pass, because only a start strictly later than the end is
        // rejected.
        if (contract.StartDate > contract.EndDate)
        {
            errors.Add("La fecha de inicio no puede ser posterior a la fecha de término.");
        }

        if (contract.ContractualDurationDays < 0)
        {
            errors.Add("El plazo contractual en días no puede ser negativo.");
        }

        // Both bounds are inclusive, so 0 and 100 pass while -1 or 100.5 each add one message.
        if (contract.AdvancePercentage < 0 || contract.AdvancePercentage > 100)
        {
            errors.Add("El porcentaje de anticipo debe estar entre 0 y 100.");
        }

        if (contract.RetentionPercentage < 0 || contract.RetentionPercentage > 100)
        {
            errors.Add("El porcentaje de retención debe estar entre 0 y 100.");
        }

        return errors;
    }
}
