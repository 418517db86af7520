/*
 * Checks an economic configuration and reports each problem it finds, with a severity for each.
 * Validate first runs per-concept checks, then appends the order checks from DetectBaseCycles.
 * ValidateForCalculation calls Validate and splits the findings into errors and warnings.
 */
namespace MileTo;

public sealed class EconomicValidation
{
    public IReadOnlyList<EconomicValidationError> Validate(EconomicConfig config)
    {
        // A null config throws; an empty concept list is reported as a finding instead.
        if (config is null) throw new ArgumentNullException(nameof(config));
        var errors = new List<EconomicValidationError>();
        var concepts = config.Concepts;

        // Returns early, so EMPTY_CONFIG is the only entry and no other check runs.
        if (concepts.Count == 0)
        {
            errors.Add(new EconomicValidationError { Code = "EMPTY_CONFIG", Message = "No concepts defined", Severity = EconomicValidationSeverity.Error });
            return errors;
        }

        var orders = new HashSet<int>();
        foreach (var c in concepts)
        {
            if (string.IsNullOrWhiteSpace(c.Code))
                errors.Add(new EconomicValidationError { Code = "MISSING_CODE", Message = "Concept missing code", Field = "Code", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Error });

            // HashSet.Add returns false on a repeat, so only later concepts are flagged: orders 1,
            // 2, 2 give one DUPLICATE_ORDER, on the third concept.
            if (!orders.Add(c.Order))
                errors.Add(new EconomicValidationError { Code = "DUPLICATE_ORDER", Message = $"Duplicate order {c.Order} for '{c.Code}'", Field = "Order", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Error });

            // Discount concepts may hold negative values without a warning.
            if (c.Value < 0 && c.Category != EconomicCategory.Discount)
                errors.Add(new EconomicValidationError { Code = "NEGATIVE_VALUE", Message = $"Negative value {c.Value} for '{c.Code}'", Field = "Value", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Warning });

            // Checks can overlap: a Percentage tax of 150 gets both this warning and the
            // TAX_OVER_100 error below.
            if (c.Value > 100m && c.CalculationType == CalculationType.Percentage)
                errors.Add(new EconomicValidationError { Code = "EXCESSIVE_PCT", Message = $"Percentage {c.Value}% exceeds 100% for '{c.Code}'", Field = "Value", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Warning });

            if (c.CalculationType == CalculationType.FixedAmount && c.Value == 0)
                errors.Add(new EconomicValidationError { Code = "ZERO_AMOUNT", Message = $"Fixed amount concept '{c.Code}' has zero value", Field = "Value", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Warning });

            if (c.IsInformative && c.AffectsFinalPrice)
                errors.Add(new EconomicValidationError { Code = "INFORMATIVE_AFFECTS_PRICE", Message = $"Informative concept '{c.Code}' should not affect final price", Field = "AffectsFinalPrice", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Error });

            // The over-100 checks here ignore CalculationType, and other categories get no extra
            // check.
            switch (c.Category)
            {
                case EconomicCategory.Tax:
                    if (c.Value > 100m)
                        errors.Add(new EconomicValidationError { Code = "TAX_OVER_100", Message = $"Tax '{c.Code}' rate {c.Value}% exceeds 100%", Field = "Value", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Error });
                    break;
                case EconomicCategory.Discount:
                    if (c.Value > 100m)
                        errors.Add(new EconomicValidationError { Code = "DISCOUNT_OVER_100", Message = $"Discount '{c.Code}' rate {c.Value}% exceeds 100%", Field = "Value", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Warning });
                    break;
            }
        }

        var cycleErrors = DetectBaseCycles(concepts);
        errors.AddRange(cycleErrors);
        return errors.AsReadOnly();
    }

    private static List<EconomicValidationError> DetectBaseCycles(IReadOnlyList<EconomicConcept> concepts)
    {
        var errors = new List<EconomicValidationError>();
        // These bases all read a subtotal that earlier concepts must already have produced.
        var subtotalBases = new HashSet<CalculationBase> { CalculationBase.PreviousSubtotal, CalculationBase.SubtotalBeforeProfit, CalculationBase.SubtotalBeforeTax, CalculationBase.PriceBeforeDiscounts, CalculationBase.FinalPreviousPrice };

        foreach (var c in concepts)
        {
            // Looks only at each concept's own order, not at other concepts, and flags order 1, 0
            // and any negative order.
            if (subtotalBases.Contains(c.CalculationBase) && c.Order <= 1)
                errors.Add(new EconomicValidationError { Code = "BASE_BEFORE_EXISTS", Message = $"'{c.Code}' uses {c.CalculationBase} at order {c.Order} before it exists", Field = "Order", ConceptCode = c.Code, Severity = EconomicValidationSeverity.Error });
        }
        return errors;
    }

    public EconomicValidationResult ValidateForCalculation(EconomicConfig config)
    {
        var all = Validate(config);
        return new EconomicValidationResult
        {
            IsValid = all.All(e => e.Severity == EconomicValidationSeverity.Warning),
            Errors = all.Where(e => e.Severity == EconomicValidationSeverity.Error).ToList().AsReadOnly(),
            Warnings = all.Where(e => e.Severity == EconomicValidationSeverity.Warning).ToList().AsReadOnly(),
        };
    }
}
