/*
 * Declares the materialisation request, its three outcomes, and an immutable per-token value that
 * carries the same identifying fields as an inventory entry plus canonical UTF-8 bytes.
 */
using System.Text.Json; namespace ProgressBoard.Application.Migration;
public sealed record LegacySourceValueMaterializationRequest(byte[] BoardDataJson,byte[] ProgressStepSettingsJson,
 LegacySourceTokenInventoryReady Inventory);
public abstract record LegacySourceValueMaterializationResult; public sealed record LegacySourceValueMaterializationReady:LegacySourceValueMaterializationResult
{ internal LegacySourceValueMaterializationReady(LegacySourceValueEnvelope envelope){Envelope=envelope;TokenCount=envelope.Values.Count;ValueSetFingerprint=envelope.ValueSetFingerprint;InventoryManifestHash=envelope.InventoryManifestHash;}
 public int TokenCount{get;} public string ValueSetFingerprint{get;} public string InventoryManifestHash{get;} internal LegacySourceValueEnvelope Envelope{get;} }
public sealed record LegacySourceValueMaterializationRejected(string Code,string SafeMessage):LegacySourceValueMaterializationResult;
public sealed record LegacySourceValueMaterializationCancelled(string Code,string SafeMessage):LegacySourceValueMaterializationResult;
/// <summary>
/// The canonical bytes are copied on construction and again on every read of CanonicalUtf8, so
/// neither the caller's array nor a returned array can alter the stored value.
/// </summary>
sealed class LegacySourceMaterializedValue { private readonly byte[] _canonical; internal LegacySourceMaterializedValue(LegacySourceRootKind root,string pointer,JsonValueKind kind,string hash,
 LegacyTokenClassification classification,string registry,byte[] canonical){RootKind=root;Pointer=pointer;ValueKind=kind;CanonicalValueHash=hash;
 Classification=classification;RegistryVersion=registry;_canonical=canonical.ToArray();} internal LegacySourceRootKind RootKind{get;}
 internal string Pointer{get;} internal JsonValueKind ValueKind{get;} internal string CanonicalValueHash{get;} internal LegacyTokenClassification Classification{get;} internal string RegistryVersion{get;}
 internal byte[] CanonicalUtf8=>_canonical.ToArray(); }
