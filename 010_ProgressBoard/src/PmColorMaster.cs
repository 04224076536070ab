/*
 * Builds a fixed palette of nine named color tokens for one tenant, fingerprints it with SHA-256
 * over canonical JSON, and checks it for tenant match, schema, hex form and contrast before
 * project colors are resolved from it. CreateCanonical produces the palette and its ContentHash.
 * The validator recomputes that hash and collects every failure code. Last-known-good acceptance
 * requires the palette to validate cleanly and exactly one matching activation receipt. The
 * project resolver then turns a style into a snapshot that records the palette version, content
 * hash and a style hash.
 */
using System.Text.Json; using System.Text.Json.Nodes; using System.Text.Json.Serialization; using System.Security.Cryptography; using ProgressBoard.Core.Identity; using ProgressBoard.Domain.Common; namespace ProgressBoard.Domain.Master;
public sealed record PmPaletteTone(string Background,string Foreground,string Border,string Focus);
public sealed record PmPaletteToken(string Token,TenantId TenantId,bool IsActive,PmPaletteTone Light,PmPaletteTone Dark);
public sealed record PmColorPalette(string PaletteVersion,TenantId TenantId,IReadOnlyList<PmPaletteToken> Tokens,string ContentHash,ForcedColorsContract ForcedColors);
public static class PmColorPaletteV1
{ public const int CanonicalVersion=1;public const string Version="1";
 /// <summary>
 /// Tokens are built with TenantId.None and rebound to the caller's tenant before hashing; the hash
 /// leaves out the tenant, so every tenant gets the same ContentHash.
 /// </summary>
 public static PmColorPalette CreateCanonical(TenantId tenantId){var t=new[]{T("pm.structure.slate","#EEF2F6","#1F2937","#64748B","#334155","#1F2937","#F8FAFC","#94A3B8","#CBD5E1"),T("pm.structure.blue","#E8F1FF","#173A66","#3978C6","#1D4ED8","#173A66","#F1F6FF","#74A7E8","#93C5FD"),T("pm.structure.indigo","#ECEEFF","#252C67","#6366B1","#4338CA","#252C67","#F2F3FF","#8E93D8","#A5B4FC"),T("pm.structure.violet","#F3ECFF","#4A236F","#8B5CB8","#7E22CE","#4A236F","#FBF7FF","#B68AD5","#D8B4FE"),T("pm.structure.teal","#E6F6F4","#174E49","#2F8178","#0F766E","#174E49","#F0FDFA","#5EB9AE","#5EEAD4"),T("pm.structure.green","#EAF7EC","#204D2D","#4A8A5D","#15803D","#204D2D","#F0FFF4","#79B98A","#86EFAC"),T("pm.structure.amber","#FFF4D6","#5B4100","#A66F00","#92400E","#5B4100","#FFF8E7","#D6A93F","#FCD34D"),T("pm.structure.orange","#FFF0E5","#67351B","#B86635","#C2410C","#67351B","#FFF7F2","#DB8A59","#FDBA74"),T("pm.structure.rose","#FCEBF0","#68243A","#B85C78","#BE123C","#68243A","#FFF5F8","#D4879E","#FDA4AF")}.Select(x=>x with{TenantId=tenantId}).ToArray();string h=Hash(t);return new("1",tenantId,t,h,ForcedColorsContract.SafeDefault);}
 /// <summary>
 /// Expects eight colors: indexes 0 to 3 are light background, foreground, border and focus, and 4
 /// to 7 are the same for dark; fewer than eight throws IndexOutOfRangeException.
 /// </summary>
 static PmPaletteToken T(string token,params string[] c)=>new(token,TenantId.None,true,new PmPaletteTone(c[0],c[1],c[2],c[3]),new PmPaletteTone(c[4],c[5],c[6],c[7]));
 /// <summary>
 /// Tokens are sorted by ordinal name, so input order does not change the hash. IsActive is part of
 /// the hash but TenantId is not. The salt and V fields keep this digest apart from hashes of other
 /// shapes. The result is uppercase hex, and the validator compares it ordinally.
 /// </summary>
 internal static string Hash(IReadOnlyList<PmPaletteToken> tokens){var ordered=tokens.OrderBy(x=>x.Token,StringComparer.Ordinal).Select(x=>new{x.Token,V=1,LightBackground=x.Light.Background,LightForeground=x.Light.Foreground,LightBorder=x.Light.Border,LightFocus=x.Light.Focus,DarkBackground=x.Dark.Background,DarkForeground=x.Dark.Foreground,DarkBorder=x.Dark.Border,DarkFocus=x.Dark.Focus,x.IsActive}).ToArray(); var bytes=PmMasterJcsCanonicalizerV2.Canonicalize(JsonSerializer.SerializeToElement(new{V=1,salt="pm-color-palette/v1",Tokens=ordered})); return Convert.ToHexString(SHA256.HashData(bytes));}
 /// <summary>
 /// Uses the same per-token field set as Hash, but without the salted wrapper or the sorting.
 /// </summary>
 public static byte[] CanonicalizeToken(PmPaletteToken token)=>PmMasterJcsCanonicalizerV2.Canonicalize(JsonSerializer.SerializeToElement(new{token.Token,V=1,LightBackground=token.Light.Background,LightForeground=token.Light.Foreground,LightBorder=token.Light.Border,LightFocus=token.Light.Focus,DarkBackground=token.Dark.Background,DarkForeground=token.Dark.Foreground,DarkBorder=token.Dark.Border,DarkFocus=token.Dark.Focus,token.IsActive}));}
/// <summary>
/// Failures are gathered in a set, so each code appears at most once, and they are returned sorted
/// by enum value. An empty list means the palette passed. The tokens must number exactly nine with
/// distinct names, and the stored hash must equal a fresh recompute.
/// </summary>
public sealed class PmColorPaletteValidator{public IReadOnlyList<PmMasterColorFailureCode> Validate(PmColorPalette palette,TenantId expectedTenant){var f=new HashSet<PmMasterColorFailureCode>(); if(palette.TenantId!=expectedTenant||palette.Tokens.Any(x=>x.TenantId!=expectedTenant)) f.Add(PmMasterColorFailureCode.CrossTenantToken); if(palette.PaletteVersion!="1"||palette.Tokens.Count!=9||palette.Tokens.Select(x=>x.Token).Distinct(StringComparer.Ordinal).Count()!=9||palette.ContentHash!=PmColorPaletteV1.Hash(palette.Tokens)) f.Add(PmMasterColorFailureCode.InvalidSchema); foreach(var t in palette.Tokens){if(!t.IsActive)f.Add(PmMasterColorFailureCode.DisabledToken);Validate(t.Light,f);Validate(t.Dark,f);} return f.OrderBy(x=>x).ToArray();}
 /// <summary>
 /// Stops at the first failing check, in this order: palette tenant, raw-looking color ("#" prefix
 /// or "rgb" in any case), unknown name, token tenant, inactive. SingleOrDefault throws
 /// InvalidOperationException if two tokens share the name.
 /// </summary>
 public PmPaletteToken Resolve(PmColorPalette palette,TenantId tenantId,string token){if(palette.TenantId!=tenantId)throw new PmColorException(PmMasterColorFailureCode.CrossTenantToken);if(token.StartsWith('#')||token.Contains("rgb",StringComparison.OrdinalIgnoreCase))throw new PmColorException(PmMasterColorFailureCode.RawColorRejected);var t=palette.Tokens.SingleOrDefault(x=>x.Token==token); if(t is null)throw new PmColorException(PmMasterColorFailureCode.UnknownToken); if(t.TenantId!=tenantId)throw new PmColorException(PmMasterColorFailureCode.CrossTenantToken);if(!t.IsActive)throw new PmColorException(PmMasterColorFailureCode.DisabledToken);return t;}
 /// <summary>
 /// The foreground must reach 4.5:1 against the background, while border and focus need 3:1.
 /// Lowercase hex such as "#eef2f6" fails CanonicalHex but still parses for contrast. A value of
 /// the wrong length or with bad digits raises FormatException, which is recorded as
 /// RawColorRejected.
 /// </summary>
 static void Validate(PmPaletteTone tone,HashSet<PmMasterColorFailureCode> failures){try{if(!CanonicalHex(tone.Background)||!CanonicalHex(tone.Foreground)||!CanonicalHex(tone.Border)||!CanonicalHex(tone.Focus))failures.Add(PmMasterColorFailureCode.RawColorRejected);if(Contrast(tone.Foreground,tone.Background)<4.5||Contrast(tone.Border,tone.Background)<3||Contrast(tone.Focus,tone.Background)<3)failures.Add(PmMasterColorFailureCode.ContrastFailure);}catch(FormatException){failures.Add(PmMasterColorFailureCode.RawColorRejected);}}
 static bool CanonicalHex(string value)=>System.Text.RegularExpressions.Regex.IsMatch(value,"^#[0-9A-F]{6}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 /// <summary>
 /// The ratio runs from 1 to 21. For white against black, (1 + .05) / (0 + .05) = 21.
 /// </summary>
 public static double Contrast(string a,string b){double la=Luminance(a),lb=Luminance(b);return(Math.Max(la,lb)+.05)/(Math.Min(la,lb)+.05);}
 static double Luminance(string hex){if(hex.Length!=7||hex[0]!='#')throw new FormatException();return 0.2126*C(hex,1)+.7152*C(hex,3)+.0722*C(hex,5);}
 /// <summary>
 /// Applies sRGB linearization to one two-digit channel. For "80", v = 128/255 ≈ 0.502, which is
 /// above .04045, so ((0.502 + .055) / 1.055)^2.4 ≈ 0.216.
 /// </summary>
 static double C(string hex,int offset){double v=int.Parse(hex.AsSpan(offset,2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture)/255.0;return v<=.04045?v/12.92:Math.Pow((v+.055)/1.055,2.4);}}
/// <summary>
/// Carries only the failure code; callers branch on FailureCode rather than on a message.
/// </summary>
public sealed class PmColorException(PmMasterColorFailureCode failureCode):Exception{public PmMasterColorFailureCode FailureCode{get;}=failureCode;}
/// <summary>
/// Receipts must match tenant, palette version 1, content hash, validator version string, and a
/// valid entity version and operation id. Zero or several matches throw, so the descending sort
/// cannot change the outcome. On success the same palette instance is returned.
/// </summary>
public static class PmColorPaletteLastKnownGood{public static PmColorPalette Resolve(PmColorPalette palette,TenantId tenant,IReadOnlyList<PmColorPaletteActivationReceipt> receipts){var validator=new PmColorPaletteValidator();if(validator.Validate(palette,tenant).Count>0)throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);var matches=receipts.Where(x=>x.TenantId==tenant.Value&&x.PaletteVersion==1&&x.PaletteContentHash==palette.ContentHash&&x.ValidatorVersion=="PM-COLOR-PALETTE-VALIDATOR/1"&&x.EntityVersion.IsValid&&x.OperationId.IsValid).OrderByDescending(x=>x.EntityVersion.Value).ToArray();if(matches.Length!=1)throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);return palette;}}
/// <summary>
/// Resolve runs only for its checks and its result is discarded; the snapshot is then built from
/// the style's token name.
/// </summary>
public static class PmProjectColorResolver{public static ProjectColorSnapshot ResolveMajor(PmColorPalette palette,TenantId tenant,PmVisualStyle style,EntityVersion masterVersion){if(style.Mode!=VisualStyleMode.Explicit||style.StyleVersion!=1||string.IsNullOrWhiteSpace(style.PaletteToken))throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);new PmColorPaletteValidator().Resolve(palette,tenant,style.PaletteToken);return Snapshot(style.PaletteToken,palette,ProjectColorSource.Explicit,masterVersion);}
 /// <summary>
 /// The parent snapshot must be non-legacy and tied to this exact palette version and hash. Inherit
 /// needs a null token, so an empty string falls through to InvalidSchema. Override needs a
 /// non-blank token that passes Resolve.
 /// </summary>
 public static ProjectColorSnapshot ResolveMiddle(PmColorPalette palette,TenantId tenant,PmVisualStyle style,ProjectColorSnapshot parentSnapshot,EntityVersion masterVersion){if(style.StyleVersion!=1)throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);if(parentSnapshot.IsLegacy||parentSnapshot.PaletteVersionSnapshot!=palette.PaletteVersion||parentSnapshot.PaletteContentHashSnapshot!=palette.ContentHash||!PmResolvedVisualStyleV1.Validate(parentSnapshot,palette))throw new PmColorException(PmMasterColorFailureCode.ParentMismatch);return (style.Mode,style.PaletteToken)switch{(VisualStyleMode.InheritParent,null)=>Snapshot(parentSnapshot.PaletteTokenSnapshot,palette,ProjectColorSource.Inherited,masterVersion),(VisualStyleMode.Override,var t) when !string.IsNullOrWhiteSpace(t)=>Snapshot(new PmColorPaletteValidator().Resolve(palette,tenant,t!).Token,palette,ProjectColorSource.Override,masterVersion),_=>throw new PmColorException(PmMasterColorFailureCode.InvalidSchema)};}
 /// <summary>
 /// Looks the row up again by name so that PmResolvedVisualStyleV1.Hash covers the token's colors
 /// together with the palette and the source.
 /// </summary>
 static ProjectColorSnapshot Snapshot(string token,PmColorPalette palette,ProjectColorSource source,EntityVersion version){var row=palette.Tokens.SingleOrDefault(x=>x.Token==token)??throw new PmColorException(PmMasterColorFailureCode.UnknownToken);return new(token,palette.PaletteVersion,palette.ContentHash,PmResolvedVisualStyleV1.Hash(row,palette,source),source,version,false,null);}}
