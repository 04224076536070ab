/*
 * The store returns its authority document from Read, and runs a caller's mutation function over
 * the document in Transact, which returns T.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Infrastructure.Master;

public interface IPmMasterAuthorityStore
{
    PmMasterAuthorityDocument Read();
    T Transact<T>(Func<PmMasterAuthorityDocument, AuthorityMutation<T>> mutation);
}
