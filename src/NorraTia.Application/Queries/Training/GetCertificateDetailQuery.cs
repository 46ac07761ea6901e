/*
 * Carries the id of the certificate whose details are requested.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetCertificateDetailQuery : IQuery<GetCertificateDetailResult>
{
    public Guid CertificateId { get; set; }
}
