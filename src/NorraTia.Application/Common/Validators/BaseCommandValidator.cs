using FluentValidation;
using NorraTia.Application.Common.Security;

namespace NorraTia.Application.Common.Validators;

/// <summary>
/// Base validator for commands providing common validation rules and security features.
/// Commands can inherit from this to get enhanced validation beyond basic rules.
/// </summary>
/// <typeparam name="T">The command type being validated</typeparam>
public abstract class BaseCommandValidator<T> : AbstractValidator<T>
{
    /// <summary>
    /// Validates an email address with enhanced security checks
    /// </summary>
    /// <param name="expression">The property expression for the email field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    protected void RuleForEmail<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName = "Email")
    {
        // An empty string passes NotEmpty only if it has content, and Must calls ToString on any
        // TProperty, so non-string properties are checked by their text form; a null value reaches
        // the sanitizer as null.
        RuleFor(expression)
            .NotEmpty()
                .WithMessage($"{fieldName} is required")
            .Must(email => InputSanitizer.SanitizeEmail(email?.ToString()) != null)
                .WithMessage($"{fieldName} is not a valid email address or contains invalid characters");
    }
    
    /// <summary>
    /// Validates a text input with length and injection checks
    /// </summary>
    /// <param name="expression">The property expression for the text field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    /// <param name="maxLength">The maximum allowed length</param>
    /// <param name="required">Whether the field is required</param>
    protected void RuleForText<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName, int maxLength = 500, bool required = true)
    {
        // The builder is kept so the NotEmpty rule can be attached conditionally and the Must rule
        // still applies in both cases.
        var ruleBuilder = RuleFor(expression);
        
        if (required)
        {
            ruleBuilder.NotEmpty()
                .WithMessage($"{fieldName} is required");
        }
        
        // The Must rule runs even when the field is optional, so null and empty return true
        // exactly when required is false; when required, NotEmpty has already reported them and
        // this rule fails too.
        ruleBuilder.Must(text => 
        {
            if (text == null) return !required;
            var str = text.ToString();
            if (string.IsNullOrEmpty(str)) return !required;
            // Length is measured on the raw ToString text, not on a sanitized form, so maxLength
            // counts every character the caller sent.
            return !InputSanitizer.ContainsSqlInjection(str) && str.Length <= maxLength;
        })
        .WithMessage($"{fieldName} contains invalid characters or exceeds {maxLength} characters");
    }
    
    /// <summary>
    /// Validates an identifier (like TenantId, ProductId) with security checks
    /// </summary>
    /// <param name="expression">The property expression for the identifier field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    /// <param name="maxLength">The maximum allowed length</param>
    protected void RuleForIdentifier<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName, int maxLength = 100)
    {
        RuleFor(expression)
            .NotEmpty()
                .WithMessage($"{fieldName} is required")
            .Must(id => 
            {
                if (id == null) return false;
                var str = id.ToString();
                if (string.IsNullOrEmpty(str)) return false;
                // Both the sanitizer result and the raw length must pass; a value that the
                // sanitizer would shorten to fit still fails on the length check.
                return InputSanitizer.SanitizeIdentifier(str, maxLength) != null && str.Length <= maxLength;
            })
            .WithMessage($"{fieldName} contains invalid characters or exceeds {maxLength} characters. Only letters, numbers, spaces, hyphens, and underscores are allowed");
    }
    
    /// <summary>
    /// Validates a GUID field
    /// </summary>
    /// <param name="expression">The property expression for the GUID field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    protected void RuleForGuid(System.Linq.Expressions.Expression<Func<T, Guid>> expression, string fieldName)
    {
        // NotEmpty already rejects Guid.Empty for a Guid, so the Must rule only changes the
        // message a caller sees for that same value.
        RuleFor(expression)
            .NotEmpty()
                .WithMessage($"{fieldName} is required")
            .Must(guid => guid != Guid.Empty)
                .WithMessage($"{fieldName} must be a valid GUID");
    }
    
    /// <summary>
    /// Validates a nullable GUID field
    /// </summary>
    /// <param name="expression">The property expression for the GUID field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    protected void RuleForNullableGuid(System.Linq.Expressions.Expression<Func<T, Guid?>> expression, string fieldName)
    {
        // Null is accepted; only an explicit Guid.Empty is rejected.
        RuleFor(expression)
            .Must(guid => !guid.HasValue || guid.Value != Guid.Empty)
                .WithMessage($"{fieldName} must be a valid GUID if provided");
    }
    
    /// <summary>
    /// Validates a URL field with security checks
    /// </summary>
    /// <param name="expression">The property expression for the URL field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    /// <param name="allowedHosts">Optional list of allowed hostnames</param>
    protected void RuleForUrl<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName, string[]? allowedHosts = null)
    {
        // Null passes, so the field is optional unless another rule requires it; allowedHosts is
        // forwarded unchanged, and null means no host list is given.
        RuleFor(expression)
            .Must(url => 
            {
                if (url == null) return true;
                var str = url.ToString();
                return InputSanitizer.SanitizeUrl(str, allowedHosts) != null;
            })
            .WithMessage($"{fieldName} is not a valid URL or contains potentially dangerous content");
    }
    
    /// <summary>
    /// Validates a search query with basic sanitization
    /// </summary>
    /// <param name="expression">The property expression for the search field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    /// <param name="maxLength">The maximum allowed length</param>
    protected void RuleForSearchQuery<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName = "Search query", int maxLength = 100)
    {
        // Null and empty queries pass, so an omitted search is allowed; only non-empty text is
        // checked for length and injection patterns.
        RuleFor(expression)
            .Must(query => 
            {
                if (query == null) return true;
                var str = query.ToString();
                if (string.IsNullOrEmpty(str)) return true;
                return !InputSanitizer.ContainsSqlInjection(str) && str.Length <= maxLength;
            })
            .WithMessage($"{fieldName} contains invalid characters or exceeds {maxLength} characters");
    }
    
    /// <summary>
    /// Validates a file name with sanitization
    /// </summary>
    /// <param name="expression">The property expression for the file name field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    protected void RuleForFileName<TProperty>(System.Linq.Expressions.Expression<Func<T, TProperty>> expression, string fieldName = "File name")
    {
        RuleFor(expression)
            .NotEmpty()
                .WithMessage($"{fieldName} is required")
            .Must(name => 
            {
                // The sanitized name is compared with "unnamed", so input whose sanitized result
                // equals that placeholder is treated as invalid.
                if (name == null) return false;
                var str = InputSanitizer.SanitizeFileName(name.ToString());
                return !string.IsNullOrEmpty(str) && str != "unnamed";
            })
            .WithMessage($"{fieldName} contains invalid characters or is not a valid file name");
    }
    
    /// <summary>
    /// Validates a decimal value with range checks
    /// </summary>
    /// <param name="expression">The property expression for the decimal field</param>
    /// <param name="fieldName">The name of the field for error messages</param>
    /// <param name="maximum">Maximum allowed value</param>
    protected void RuleForPositiveDecimal(System.Linq.Expressions.Expression<Func<T, decimal>> expression, string fieldName, decimal? maximum = null)
    {
        var ruleBuilder = RuleFor(expression)
            .GreaterThan(0)
                .WithMessage($"{fieldName} must be greater than zero");
        
        // Without a maximum only the lower bound applies; the message formats the maximum as
        // currency with the current culture, e.g. 500 shows as "$500.00" under en-US.
        if (maximum.HasValue)
        {
            ruleBuilder.LessThanOrEqualTo(maximum.Value)
                .WithMessage($"{fieldName} must not exceed {maximum:C}");
        }
    }
    
    /// <summary>
    /// Validates a date range
    /// </summary>
    /// <param name="startExpression">The property expression for the start date</param>
    /// <param name="endExpression">The property expression for the end date</param>
    /// <param name="startFieldName">The name of the start date field for error messages</param>
    /// <param name="endFieldName">The name of the end date field for error messages</param>
    protected void RuleForDateRange(
        System.Linq.Expressions.Expression<Func<T, DateTime>> startExpression,
        System.Linq.Expressions.Expression<Func<T, DateTime>> endExpression,
        string startFieldName = "Start date",
        string endFieldName = "End date")
    {
        // Equal start and end dates pass; the error is attached to the start field only.
        RuleFor(startExpression)
            .LessThanOrEqualTo(endExpression)
                .WithMessage($"{startFieldName} must be before or equal to {endFieldName}");
    }
}
