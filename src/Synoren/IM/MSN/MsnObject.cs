/*
 * Holds the description of one object (creator, size, type, file name and SHA-1 hash) and converts
 * it to and from a text form. Parse optionally base64-decodes the text, URL-decodes it, matches
 * key/value pairs with a shared regex and sets fields by lowercased key. BuildObjectString joins
 * labels and field values and appends a checksum that ComputeChecksum derives from those same
 * fields. For an object never parsed, building first reads the local file named by FileName to
 * fill Size and Sha1Hash. EncodedObject routes its getter to the URL-encoded builder and its
 * setter to Parse.
 */
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace Synoren.IM.MSN{
/// <summary>
/// Summary description for MsnObject.
/// </summary>
public class MsnObject{
/// <summary>
/// m_rawData
/// </summary>
private string m_rawData;
/// <summary>
/// m_creator
/// </summary>
private string m_creator;
/// <summary>
/// m_size
/// </summary>
private int m_size;
/// <summary>
/// m_objectType
/// </summary>
private MsnObjectType m_objectType;
/// <summary>
/// m_fileName
/// </summary>
private string m_fileName;
/// <summary>
/// m_sha1Hash
/// </summary>
private string m_sha1Hash;
/// <summary>
/// Copies the file at FileName into memory in 512-byte blocks, then sets Size to its byte length
/// and Sha1Hash from its contents; it throws if the file cannot be opened.
/// </summary>
private void CreateDataStream(){
byte[] tmpdata;
Stream destination;
int read=0;
destination=new MemoryStream();
tmpdata=new byte[512];
using(Stream theds=new FileStream(FileName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){
while((read=theds.Read(tmpdata,0,512))>0)
destination.Write(tmpdata,0,read);
}
Size=(int)destination.Length;
// The memory stream sits at its end after writing, which ComputeSha1 handles by rewinding first.
Sha1Hash=ComputeSha1(destination);
}
/// <summary>
/// Creator
/// </summary>
public string Creator{
get{
return(m_creator);
}
set{
m_creator=value;
}}
/// <summary>
/// RawData
/// </summary>
public string RawData{
get{
return(m_rawData);
}
}
/// <summary>
/// Size
/// </summary>
public int Size{
get{
return(m_size);
}
set{
m_size=value;
}}
/// <summary>
/// ObjectType
/// </summary>
public MsnObjectType ObjectType{
get{
return(m_objectType);
}
set{
m_objectType=value;
}}
/// <summary>
/// FileName
/// </summary>
public string FileName{
get{
return(m_fileName);
}
set{
m_fileName=value;
}}
/// <summary>
/// Sha1Hash
/// </summary>
public string Sha1Hash{
get{
return(m_sha1Hash);
}
set{
m_sha1Hash=value;
}}
/// <summary>
/// 
/// </summary>
/// <param name="xmstr"></param>
/// <returns></returns>
protected string ComputeSha1(Stream xmstr){
// Without this seek, a stream that was just written would yield no bytes and the hash would cover
// a zero-filled buffer.
xmstr.Seek(0,SeekOrigin.Begin);
Byte[] inpData=new Byte[(int)xmstr.Length];
xmstr.Read(inpData,0,(int)xmstr.Length);
HashAlgorithm hash=new SHA1Managed();
Byte[] sha1Data=hash.ComputeHash(inpData);
// A SHA-1 digest is 20 bytes, so the returned base64 text is always 28 characters, ending in one
// '='.
string base64=Convert.ToBase64String(sha1Data);
return(base64);
}
public MsnObject(){
}
/// <summary>
/// Parse
/// </summary>
/// <param name="context"></param>
public virtual void Parse(string context){
Parse(context,false);
}
/// <summary>
/// Parse
/// </summary>
/// <param name="context"></param>
/// <param name="unpack"></param>
public virtual void Parse(string context,bool unpack){
// RawData keeps the text as passed, before any decoding; once it is non-null, BuildObjectString no
// longer reads the local file.
m_rawData=context;
if(unpack){
byte[] decbytes=Convert.FromBase64String(context);
context=System.Text.Encoding.UTF8.GetString(decbytes,0,decbytes.Length);
}
// URL decoding comes after base64 unpacking and uses the system default encoding.
context=Global.UrlDecode(context,System.Text.Encoding.Default);
MatchCollection matches=CONTEXT_REGEX.Matches(context);
string param;
string value;
foreach(Match match in matches){
// Keys are lowercased with the invariant culture, so they match regardless of case; unknown keys
// are ignored and a repeated key leaves the last value.
param=match.Groups["param"].Value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
value=match.Groups["value"].Value;
if(param==string.Intern(ResourceStrings.StringDecoder.DecodeString("",156553249))){
Creator=value;
}else if(param==string.Intern(ResourceStrings.StringDecoder.DecodeString("",459327852))){
// int.Parse throws on a non-numeric size, ending the parse with the fields set so far kept.
Size=int.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
}else if(param==string.Intern(ResourceStrings.StringDecoder.DecodeString("",1313132874))){
// A type value matching none of the three leaves ObjectType unchanged.
if(value==string.Intern(ResourceStrings.StringDecoder.DecodeString("",365941753))){
ObjectType=MsnObjectType.Two;
}else if(value==string.Intern(ResourceStrings.StringDecoder.DecodeString("",1021166320))){
ObjectType=MsnObjectType.Three;
}else if(value==string.Intern(ResourceStrings.StringDecoder.DecodeString("",797787516))){
ObjectType=MsnObjectType.Five;
}
}else if(param==string.Intern(ResourceStrings.StringDecoder.DecodeString("",296318245))){
FileName=value;
}else if(param==string.Intern(ResourceStrings.StringDecoder.DecodeString("",264816947))){
Sha1Hash=value;
}
}
}
/// <summary>
/// ComputeChecksum
/// </summary>
/// <returns></returns>
public string ComputeChecksum(){
string checksumData;
HashAlgorithm sha1;
string checksum;
// Labels alternate with values; only the last path component of FileName is used, so the local
// directory does not affect the checksum.
object[] checksumParts={
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1277353198)),Creator,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1675767662)),Size,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",293028911)),(int)ObjectType,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",458216082)),Path.GetFileName(FileName),
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1386509744)),Sha1Hash};
checksumData=String.Concat(checksumParts);
sha1=new SHA1Managed();
// The text is hashed as ASCII, so any non-ASCII character in the creator or file name is hashed as
// '?'.
checksum=Convert.ToBase64String(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(checksumData)));
return checksum;
}
/// <summary>
/// EncodedObject
/// </summary>
public string EncodedObject{
get{
// Each read rebuilds the string, reading the file again while the object is unparsed.
return(BuildEncodedObjectString());
}
set{
// Setting parses without base64 unpacking.
Parse(value);
}}
/// <summary>
/// ObjectString
/// </summary>
public string ObjectString{
get{
return(BuildObjectString());
}
}
protected virtual string BuildObjectString(){
// Size and hash come from the local file only for an object not parsed from a peer's data.
if(RawData==null) CreateDataStream();
// Fields appear in the same order as in the checksum, with the checksum appended and a closing
// label last.
object[] packobjs={
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1136871594)),Creator,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",643389769)),Size,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1939627695)),(int)ObjectType,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1946812327)),Path.GetFileName(FileName),
string.Intern(ResourceStrings.StringDecoder.DecodeString("",984277728)),Sha1Hash,
string.Intern(ResourceStrings.StringDecoder.DecodeString("",1052049910)),ComputeChecksum(),
string.Intern(ResourceStrings.StringDecoder.DecodeString("",595939834))};
string s=String.Concat(packobjs);
return(s);
}
protected virtual string BuildEncodedObjectString(){
return Global.UrlEncode(BuildObjectString(),System.Text.Encoding.Default).Replace(string.Intern(ResourceStrings.StringDecoder.DecodeString("",1699914367)),string.Intern(ResourceStrings.StringDecoder.DecodeString("",1851688208)));
}
/// <summary>
/// Built once and shared by all instances; Parse relies on its groups named "param" and "value".
/// </summary>
static Regex CONTEXT_REGEX=new Regex(string.Intern(ResourceStrings.StringDecoder.DecodeString("",2122667303)));
}
}
