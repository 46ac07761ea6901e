/*
 * Creates an organization after FluentValidation checks and a check that the name is unique among
 * non-deleted organizations. The organization is committed first, and only then is its default
 * OrgSystem rule session provisioned. Provisioning failures are logged but do not undo or fail the
 * creation. The saved entity is mapped to an OrganizationDto; other failures come back as Result
 * failures rather than exceptions.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using AutoMapper;
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Command to create a new organization
/// </summary>
public class CreateOrganizationCommand : ICommand<Result<OrganizationDto>>
{
    /// <summary>
    /// Must not exactly equal the name of any organization whose DeletedAt is null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public OrganizationType Type { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
}

/// <summary>
/// Handler for CreateOrganizationCommand
/// </summary>
public class CreateOrganizationCommandHandler : ICommandHandler<CreateOrganizationCommand, Result<OrganizationDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<CreateOrganizationCommand> _validator;
    private readonly IOrgSystemRuleSessionProvisioner _ruleSessionProvisioner;
    private readonly ILogger<CreateOrganizationCommandHandler> _logger;

    public CreateOrganizationCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<CreateOrganizationCommand> validator,
        IOrgSystemRuleSessionProvisioner ruleSessionProvisioner,
        ILogger<CreateOrganizationCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _ruleSessionProvisioner = ruleSessionProvisioner;
        _logger = logger;
    }

    public async Task<Result<OrganizationDto>> HandleAsync(CreateOrganizationCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Groups messages by property. For example, two errors on Name become {"Name":
                // [first, second]}.
                var errors = validationResult.Errors
                    .GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray());

                return Result<OrganizationDto>.ValidationFailure(errors);
            }

            // Check if organization with same name exists
            var existingOrg = (await _unitOfWork.Organizations
                .FindAsync(o => o.Name == command.Name && o.DeletedAt == null, cancellationToken))
                .FirstOrDefault();

            // Exact name match, excluding soft-deleted organizations, so a deleted organization's
            // name can be reused.
            if (existingOrg != null)
            {
                return Result<OrganizationDto>.Failure($"An organization with the name '{command.Name}' already exists");
            }

            // Create new organization
            var organization = Organization.Create(
                command.Name,
                command.Type,
                command.Email,
                command.Phone);

            await _unitOfWork.Organizations.AddAsync(organization, cancellationToken);
            // The commit must come before provisioning so the organization exists when the rule
            // session is created for its Id.
            await _unitOfWork.CommitAsync(cancellationToken);

            // Provision OrgSystem default RuleSession so System.* / Tenant.Id roles
            // resolve on the next request.
            try
            {
                // Failures here are caught separately, so the organization stays created and a
                // success is still returned.
                await _ruleSessionProvisioner.ProvisionAsync(organization.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Org {OrgId} created but OrgSystem rule session provisioning failed; backfill required",
                    organization.Id);
                // Do not fail org creation; backfill service will repair.
            }

            var organizationDto = _mapper.Map<OrganizationDto>(organization);

            _logger.LogInformation("Organization created successfully: {OrganizationId}", organization.Id);

            return Result<OrganizationDto>.Success(organizationDto);
        }
        catch (Exception ex)
        {
            // Catches failures in validation, the name lookup, the commit and the mapping, and
            // returns a generic message.
            _logger.LogError(ex, "Error creating organization: {Name}", command.Name);
            return Result<OrganizationDto>.Failure("An error occurred while creating the organization");
        }
    }
}
