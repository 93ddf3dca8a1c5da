using System;
using System.Text;
using System.Collections;
using System.Globalization;
namespace Synoren.IM.MSN{
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public class MsnCommandMessage:NetworkMessage{
private int m_TransactionId;
private string m_Command;
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public override void PrepareMessage(){
  if(InnerMessage!=null){
    Command="";
    Parameters.Clear();
  }
  base.PrepareMessage();
}

/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public string Payload{
get{
return(m_Payload);
}
set{
m_Payload=value;
}}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public int TransactionId{
get{
return(m_TransactionId);
}
set{
m_TransactionId=value;
}}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public string Command{
get{
return(m_Command);
}
set{
m_Command=value;
}}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
private ArrayList m_Parameters=new ArrayList(4);
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public ArrayList Parameters{
get{
return(m_Parameters);
}
set{
m_Parameters=value;
}}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public override byte[] GetBytes(){
string Values;
byte[] bFixedMsg=null;
if(InnerMessage!=null){
bFixedMsg=InnerMessage.GetBytes();
// If no command is set yet, use the payload command
if(Command!=null&&Command.Length==0){
Command=string.Intern(ResourceStrings.StringDecoder.DecodeString("",1755603203));
// Add payload and its size
Parameters.Add(Payload);
Parameters.Add(bFixedMsg.Length.ToString(CultureInfo.InvariantCulture));
}
}
// Start building command
StringBuilder Builder=new StringBuilder(128);
Builder.Append(Command);
// Add transaction ID
Builder.Append(' ');
Builder.Append(TransactionId.ToString(CultureInfo.InvariantCulture));
// Spin through command values, adding them all
foreach(string oValue in Parameters){
Builder.Append(' ');
Builder.Append(oValue);
}
// Add ending line
Builder.Append(string.Intern(ResourceStrings.StringDecoder.DecodeString("",20147304)));
Values=Builder.ToString();
byte[] bFullMsg=Encoding.UTF8.GetBytes(Values);
if(InnerMessage==null){
return bFullMsg;
}
return this.AppendArray(bFullMsg,bFixedMsg);
}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public override void ParseBytes(byte[] data){
int i=0;
// Find seperator
while(i != data.Length){
// If next char is CR
if(data[i]==13){
// Break out of loop
break;
}
// Jump to next byte
++i;
}
if(i==data.Length){
throw new Exception(string.Intern(ResourceStrings.StringDecoder.DecodeString("",1795014801)));
}
// Skip over line ending
int iEnd=i+1;
while(iEnd<data.Length&&(data[iEnd]==13||data[iEnd]==10)){
iEnd++;
}
if(data.Length<3){
return;
}
Command=Encoding.ASCII.GetString(data,0,3);
string t=i>=4?Encoding.UTF8.GetString(data,4,i-4):"";
Parameters=new ArrayList(t.Split(' '));
// If content follows the header line
if(iEnd<data.Length){
// Create body for inner content
InnerBody=new byte[data.Length-iEnd];
Array.Copy(data,iEnd,InnerBody,0,data.Length-iEnd);
}
}
public override string ToDebugString(){
PrepareMessage();
return base.ToDebugString();
}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
private string m_Payload=string.Intern(ResourceStrings.StringDecoder.DecodeString("",647457213));
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
public MsnCommandMessage(){
}
/// <summary>
/// This type supports the MSN infrastructure and is not intended to be used directly from your code.
/// </summary>
/// <param name="command">Name of command</param>
/// <param name="commandValues">Values for command</param>
public MsnCommandMessage(string command,ArrayList commandValues){
m_Parameters=new ArrayList(4);
m_Payload=string.Intern(ResourceStrings.StringDecoder.DecodeString("",1241543714));
m_Command=command;
m_Parameters=commandValues;
}

public virtual string BuildString(){
string Values;
// Prepare message
PrepareMessage();
byte[] bFixedMsg=null;
if(InnerMessage!=null){
// Get fixed length message as byte array
bFixedMsg=InnerMessage.GetBytes();
// If no command is set yet, use the payload command
if(Command.Length==0){
Command=string.Intern(ResourceStrings.StringDecoder.DecodeString("",1616508457));
Parameters.Add(Payload);
}
// Add payload size
Parameters.Add(bFixedMsg.Length.ToString(CultureInfo.InvariantCulture));
}
// Start building command
StringBuilder Builder=new StringBuilder(128);
Builder.Append(Command);
// If we have a transmission ID
if(TransactionId>0){
// Add transaction ID
Builder.Append(' ');
Builder.Append(TransactionId.ToString(CultureInfo.InvariantCulture));
}
// Spin through command values, adding them all
foreach(string oValue in Parameters){
Builder.Append(' ');
Builder.Append(oValue);
}
// Add ending line
Builder.Append(string.Intern(ResourceStrings.StringDecoder.DecodeString("",773577989)));
Values=Builder.ToString();
return(Values);
}
}
}
