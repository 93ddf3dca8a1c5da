/*
 * SOAP client proxy for a remote authentication web service, built on SoapHttpClientProtocol. Each
 * remote operation has a blocking method that calls Invoke and returns element 0 of the result
 * array. It also has a Begin/End pair: the Begin method starts the same call asynchronously
 * through BeginInvoke, and the End method later collects the result through EndInvoke. Every
 * operation except GetVersion sends licenseUser and licensePassword ahead of its own arguments.
 * The endpoint is set in the constructor and can be changed through the inherited Url property
 * before a call.
 */
namespace Synoren.IM.com.prirorel.www1
{

#pragma warning disable 1591

    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="http://soap.example/")]
    public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Service() {
            // Every call on this instance goes to this endpoint. Invoke and BeginInvoke post to
            // whatever Url holds at the moment of the call.
            this.Url = "https://soap.example/imservice2/IMService2.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/checkUserAndPassword", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void checkUserAndPassword(string licenseUser, string licensePassword, string extraValue) {
            // The operation returns nothing to the caller, so success simply means Invoke
            // returned. A SOAP fault from the server surfaces as a SoapException, and a transport
            // failure surfaces as a WebException.
            object[] results = this.Invoke("checkUserAndPassword", new object[] {
                        licenseUser,
                        licensePassword,
                        extraValue});
        }
        
        /// <remarks/>
        public System.IAsyncResult BegincheckUserAndPassword(string licenseUser, string licensePassword, string extraValue, System.AsyncCallback callback, object asyncState) {
            // Starts the same request without blocking. The callback runs when the response
            // arrives, and asyncState is handed back through the returned IAsyncResult.
            return this.BeginInvoke("checkUserAndPassword", new object[] {
                        licenseUser,
                        licensePassword,
                        extraValue}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndcheckUserAndPassword(System.IAsyncResult asyncResult) {
            // Must receive the IAsyncResult from BegincheckUserAndPassword. It blocks until the
            // response arrives and rethrows any fault the call produced.
            object[] results = this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/GetVersion", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetVersion() {
            // Invoke looks up this proxy's SOAP mapping by method name, so this string-table entry
            // must resolve to the name of this method. The empty argument array matches the
            // parameterless operation.
            object[] results = this.Invoke(Resources.StringTable.GetString("", 1931856909), new object[0]);
            // The response's return value is element 0. The cast throws InvalidCastException if
            // the server sends another type, and a nil result yields null.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetVersion(System.AsyncCallback callback, object asyncState) {
            // This uses a different string-table entry from GetVersion. Both entries must resolve
            // to the same name so that the blocking and asynchronous paths reach one operation.
            return this.BeginInvoke(Resources.StringTable.GetString("", 1347008041), new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetVersion(System.IAsyncResult asyncResult) {
            // Blocks until the call started by BeginGetVersion completes, then unwraps element 0
            // the same way GetVersion does.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/AuthenticatePassport40", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] AuthenticatePassport40(string licenseUser, string licensePassword, string account, string psssword, string cipher) {
            // The name comes from the string table and must resolve to AuthenticatePassport40.
            // Invoke maps the array to the method's parameters by position, so this order must
            // stay aligned with the parameter list.
            object[] results = this.Invoke(Resources.StringTable.GetString("", 652895444), new object[] {
                        licenseUser,
                        licensePassword,
                        account,
                        psssword,
                        cipher});
            // The service answers with a string array whose length is set by the server; nothing
            // here checks it before callers index into it.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginAuthenticatePassport40(string licenseUser, string licensePassword, string account, string psssword, string cipher, System.AsyncCallback callback, object asyncState) {
            // This has its own string-table entry, which must resolve to the same name as the
            // blocking call's entry for the asynchronous call to map onto the same operation.
            return this.BeginInvoke(Resources.StringTable.GetString("", 1650457487), new object[] {
                        licenseUser,
                        licensePassword,
                        account,
                        psssword,
                        cipher}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndAuthenticatePassport40(System.IAsyncResult asyncResult) {
            // Pairs with BeginAuthenticatePassport40 and unwraps the same string array; a nil
            // result gives null.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/AuthenticatePassport50", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] AuthenticatePassport50(string licenseUser, string licensePassword, string account, string psssword, string cipher) {
            // The argument order matches AuthenticatePassport40, but the call goes under the
            // literal operation name.
            object[] results = this.Invoke("AuthenticatePassport50", new object[] {
                        licenseUser,
                        licensePassword,
                        account,
                        psssword,
                        cipher});
            // Returns the array exactly as deserialized; a nil result gives null rather than an
            // empty array.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginAuthenticatePassport50(string licenseUser, string licensePassword, string account, string psssword, string cipher, System.AsyncCallback callback, object asyncState) {
            // Uses the same literal name as the blocking call, so both paths reach one operation
            // without any string-table lookup.
            return this.BeginInvoke("AuthenticatePassport50", new object[] {
                        licenseUser,
                        licensePassword,
                        account,
                        psssword,
                        cipher}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndAuthenticatePassport50(System.IAsyncResult asyncResult) {
            // Must be given the IAsyncResult from BeginAuthenticatePassport50. It blocks until
            // completion and rethrows any SOAP fault.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/CreateChallengeResponse", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CreateChallengeResponse(string licenseUser, string licensePassword, string clientID, string productID, string challengeData) {
            // The method name comes from the string table and must resolve to
            // CreateChallengeResponse for Invoke to find this method's mapping.
            object[] results = this.Invoke(Resources.StringTable.GetString("", 1708452117), new object[] {
                        licenseUser,
                        licensePassword,
                        clientID,
                        productID,
                        challengeData});
            // A non-string return value makes this cast throw InvalidCastException.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginCreateChallengeResponse(string licenseUser, string licensePassword, string clientID, string productID, string challengeData, System.AsyncCallback callback, object asyncState) {
            // This is another separate entry, and it must resolve to the same name as the entry
            // used by the blocking call.
            return this.BeginInvoke(Resources.StringTable.GetString("", 1239435073), new object[] {
                        licenseUser,
                        licensePassword,
                        clientID,
                        productID,
                        challengeData}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndCreateChallengeResponse(System.IAsyncResult asyncResult) {
            // Completes BeginCreateChallengeResponse and unwraps element 0 as a string.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/JabberAuthString", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string JabberAuthString(string licenseUser, string licensePassword, string at, string a, string p, string m_realm, string nonce, string qop) {
            // Sends eight strings. Invoke maps them by position, so this order must stay aligned
            // with the parameter list.
            object[] results = this.Invoke("JabberAuthString", new object[] {
                        licenseUser,
                        licensePassword,
                        at,
                        a,
                        p,
                        m_realm,
                        nonce,
                        qop});
            // The single string result is element 0.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginJabberAuthString(string licenseUser, string licensePassword, string at, string a, string p, string m_realm, string nonce, string qop, System.AsyncCallback callback, object asyncState) {
            // Uses the same literal name as JabberAuthString, so both paths reach one operation.
            return this.BeginInvoke("JabberAuthString", new object[] {
                        licenseUser,
                        licensePassword,
                        at,
                        a,
                        p,
                        m_realm,
                        nonce,
                        qop}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndJabberAuthString(System.IAsyncResult asyncResult) {
            // Blocks until the call started by BeginJabberAuthString completes, then rethrows any
            // fault or unwraps element 0.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/YahooAuthString", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] YahooAuthString(string licenseUser, string licensePassword, string u, string p, string seed) {
            // The method name comes from the string table and must resolve to YahooAuthString for
            // the mapping lookup to succeed.
            object[] results = this.Invoke(Resources.StringTable.GetString("", 1677807939), new object[] {
                        licenseUser,
                        licensePassword,
                        u,
                        p,
                        seed});
            // The server decides the array's length; it is returned here unchecked.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginYahooAuthString(string licenseUser, string licensePassword, string u, string p, string seed, System.AsyncCallback callback, object asyncState) {
            // This is a separate string-table entry from the blocking call, and it must resolve to
            // the same name.
            return this.BeginInvoke(Resources.StringTable.GetString("", 104660086), new object[] {
                        licenseUser,
                        licensePassword,
                        u,
                        p,
                        seed}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndYahooAuthString(System.IAsyncResult asyncResult) {
            // Pairs with BeginYahooAuthString and unwraps the same string array.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/YahooAuthString2", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] YahooAuthString2(string licenseUser, string licensePassword, string u, string p, string seed, long sessionId) {
            // sessionId is a long, so it is sent as an XML Schema long. The other arguments match
            // YahooAuthString.
            object[] results = this.Invoke("YahooAuthString2", new object[] {
                        licenseUser,
                        licensePassword,
                        u,
                        p,
                        seed,
                        sessionId});
            // The array is returned as deserialized, or null for a nil result.
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginYahooAuthString2(string licenseUser, string licensePassword, string u, string p, string seed, long sessionId, System.AsyncCallback callback, object asyncState) {
            // Uses the same literal name and argument order as YahooAuthString2.
            return this.BeginInvoke("YahooAuthString2", new object[] {
                        licenseUser,
                        licensePassword,
                        u,
                        p,
                        seed,
                        sessionId}, callback, asyncState);
        }
        
        /// <remarks/>
        public string[] EndYahooAuthString2(System.IAsyncResult asyncResult) {
            // Completes BeginYahooAuthString2; any SOAP fault from the server is rethrown here.
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://soap.example/AIMAuthString", RequestNamespace="http://soap.example/", ResponseNamespace="http://soap.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AIMAuthString(string licenseUser, string licensePassword, string c, string p) {
            // The method name comes from the string table and must resolve to AIMAuthString. The
            // four arguments go out in parameter order.
            object[] results = this.Invoke(Resources.StringTable.GetString("", 573498095), new object[] {
                        licenseUser,
                        licensePassword,
                        c,
                        p});
            // A nil result yields null, and a non-string value makes the cast throw.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginAIMAuthString(string licenseUser, string licensePassword, string c, string p, System.AsyncCallback callback, object asyncState) {
            // This is a separate entry, and it must resolve to the same name as the blocking
            // call's entry.
            return this.BeginInvoke(Resources.StringTable.GetString("", 572704748), new object[] {
                        licenseUser,
                        licensePassword,
                        c,
                        p}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndAIMAuthString(System.IAsyncResult asyncResult) {
            // Blocks until the call started by BeginAIMAuthString completes, then unwraps element
            // 0.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }

#pragma warning restore 1591
}
