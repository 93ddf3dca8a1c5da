/*
 * Two event-argument types carry the outcome of asynchronous web-service calls. Each keeps the raw
 * result array from its internal constructor and passes the error, cancellation flag and caller
 * state to the base class. Reading Result first rethrows any stored failure, then casts element 0
 * to the expected type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web.Services.Description;
using System.CodeDom.Compiler;

namespace Synoren.IM.com.prirorel.www {
    [DesignerCategory("code"), System.Diagnostics.DebuggerStepThroughAttribute(), GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public class YahooAuthString2CompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal YahooAuthString2CompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    
        public string[] Result {
            get {
                // Throws if the call failed or was cancelled, so the results array is only read
                // after success.
                base.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }

    [DesignerCategory("code"), System.Diagnostics.DebuggerStepThroughAttribute(), GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public class AIMAuthStringCompletedEventArgs : AsyncCompletedEventArgs {
        private object[] results;
        internal AIMAuthStringCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    
        public string Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Here element 0 is cast to a single string rather than a string array.
                return ((string)(this.results[0]));
            }
        }
    }
}
