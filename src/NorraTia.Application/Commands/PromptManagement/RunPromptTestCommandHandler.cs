/*
 * Records a test case against an existing prompt version. The handler checks that the version
 * exists and builds a PromptTest from the command's name, image url, parameters and expected
 * output. It then adds and commits the test and returns the new test's id. No prompt is run in
 * this handler; the test is only stored.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.PromptManagement;

public class RunPromptTestCommandHandler : ICommandHandler<RunPromptTestCommand, NorraTia.Application.Common.Result<Guid>>
{
    private readonly IRepository<PromptVersion> _versionRepository;
    private readonly IRepository<PromptTest> _testRepository;
    private readonly IUnitOfWork _unitOfWork;

    public RunPromptTestCommandHandler(
        IRepository<PromptVersion> versionRepository,
        IRepository<PromptTest> testRepository,
        IUnitOfWork unitOfWork)
    {
        _versionRepository = versionRepository;
        _testRepository = testRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<NorraTia.Application.Common.Result<Guid>> HandleAsync(RunPromptTestCommand command, CancellationToken cancellationToken = default)
    {
        // The version is loaded only to confirm it exists; Create receives the id from the
        // command, not the loaded entity.
        var version = await _versionRepository.GetByIdAsync(command.PromptVersionId, cancellationToken);
        if (version == null)
            return NorraTia.Application.Common.Result<Guid>.Fail("Prompt version not found");

        var test = PromptTest.Create(
            command.PromptVersionId,
            command.TestName,
            command.TestImageUrl,
            command.TestParameters,
            command.ExpectedOutput);

        await _testRepository.AddAsync(test, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return NorraTia.Application.Common.Result<Guid>.Ok(test.Id);
    }
}
