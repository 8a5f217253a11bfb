/*
 * Calls a remote SOAP web service from the client side, with one proxy method per service
 * operation covering sign-in, per-project lookup lists, item queries, item edits and item
 * comments. Each synchronous method packs its arguments into an object array, passes it to the
 * base class Invoke, and unpacks the reply array. In that array slot 0 holds the return value and
 * later slots hold out or ref values in declared order. Each Begin/End pair does the same through
 * BeginInvoke and EndInvoke. The public DragnetAuthValue field is the state shared by all calls.
 * The base class sends it as a SOAP header on every operation marked for it, which is all of them
 * except Login and Logout.
 */
namespace ClassicService.DragnetService {
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these members, and DesignerCategory makes
    /// designers show the class as code. The binding name and namespace must match the service
    /// description, because the base class uses them when it builds each request. The XmlInclude
    /// entries register ItemPost and MarshalByRefObject with XmlSerializer, so values of those
    /// types can be written where a less specific type is declared.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DragnetWebServiceSoap", Namespace="http://www.dorlaren.com/schemas/dragnet")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MarshalByRefObject))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ItemPost))]
    public class DragnetWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Header value shared by every call made on this instance. The SoapHeader attributes below
        /// name this field, so the base class reads it each time it serializes a marked request.
        /// Nothing in this class assigns it; in particular it is never filled from the ticket that
        /// Login returns, so the caller has to set it.
        /// </summary>
        public DragnetAuth DragnetAuthValue;
        
        /// <summary>
        /// Sets only the default endpoint. Assign Url before the first call to reach another
        /// server. Timeout, credentials and every other transport setting keep the base class
        /// defaults.
        /// </summary>
        public DragnetWebService() {
            this.Url = "http://localhost/Dragnet/DragnetWebService.asmx";
        }

        /// <summary>
        /// Literal use with Wrapped style puts one element named after the operation, in the schema
        /// namespace, into the request body, with one child per parameter in declared order. The
        /// action string is sent with the request to select the operation. Both byte arrays are ref
        /// and base64Binary: the values the caller passes in are sent, and on return both are
        /// replaced with the arrays from the reply.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/GetPublicKey", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int GetPublicKey([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] ref byte[] publicKey, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] ref byte[] exponent) {
            // Invoke serializes both arrays, posts the request and blocks until the reply is
            // parsed. A SOAP fault from the server surfaces as a thrown SoapException instead of a
            // results array.
            object[] results = this.Invoke("GetPublicKey", new object[] {
                        publicKey,
                        exponent});
            // Reply slots follow the signature: slot 0 is the int return value, then the ref
            // arguments in declared order, so slot 1 goes to publicKey and slot 2 to exponent.
            // Reordering the parameters would shift these indexes.
            publicKey = ((byte[])(results[1]));
            exponent = ((byte[])(results[2]));
            return ((int)(results[0]));
        }

        /// <summary>
        /// Starts the same operation without blocking, sending the arrays with the values they hold
        /// at this moment. The callback runs when the reply arrives, and asyncState comes back on
        /// the IAsyncResult. The returned arrays are available only through EndGetPublicKey.
        /// </summary>
        public System.IAsyncResult BeginGetPublicKey(byte[] publicKey, byte[] exponent, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetPublicKey", new object[] {
                        publicKey,
                        exponent}, callback, asyncState);
        }
        
        /// <summary>
        /// Must receive the IAsyncResult that BeginGetPublicKey returned. EndInvoke waits if the
        /// call is still running and rethrows any failure. The slot layout matches the synchronous
        /// form: slots 1 and 2 become the out arrays and slot 0 the status.
        /// </summary>
        public int EndGetPublicKey(System.IAsyncResult asyncResult, out byte[] publicKey, out byte[] exponent) {
            object[] results = this.EndInvoke(asyncResult);
            publicKey = ((byte[])(results[1]));
            exponent = ((byte[])(results[2]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Login has no SoapHeader attribute, so DragnetAuthValue is not sent with this request and
        /// only the three strings go in the wrapped body. The ticket comes back as the out value in
        /// slot 1 and the int status in slot 0.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/Login", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int Login(string strLogin, string strEncryptedPassword, string strRMKey, out string strAuthTicket) {
            // The order of this array fixes the order of the child elements, which is strLogin,
            // strEncryptedPassword, then strRMKey, as declared.
            object[] results = this.Invoke("Login", new object[] {
                        strLogin,
                        strEncryptedPassword,
                        strRMKey});
            // Slot 1 is the only out value, so it holds the ticket. The proxy keeps no copy, so a
            // caller that needs the ticket later must store it.
            strAuthTicket = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous Login. Only the three inputs are sent, and the ticket is read later through
        /// EndLogin.
        /// </summary>
        public System.IAsyncResult BeginLogin(string strLogin, string strEncryptedPassword, string strRMKey, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Login", new object[] {
                        strLogin,
                        strEncryptedPassword,
                        strRMKey}, callback, asyncState);
        }
        
        /// <summary>
        /// Waits for the Login started with this IAsyncResult, then takes the ticket from slot 1
        /// and the status from slot 0.
        /// </summary>
        public int EndLogin(System.IAsyncResult asyncResult, out string strAuthTicket) {
            object[] results = this.EndInvoke(asyncResult);
            strAuthTicket = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends the DragnetAuthValue header with an empty wrapped body. The bool answer is
        /// whatever the service reports for that header.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/CheckLoggedIn", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public bool CheckLoggedIn() {
            // An empty argument array means the request element has no children. Slot 0 is unboxed
            // directly to bool.
            object[] results = this.Invoke("CheckLoggedIn", new object[0]);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of CheckLoggedIn. No body values are sent; the header is taken from
        /// DragnetAuthValue as it is when the request is serialized.
        /// </summary>
        public System.IAsyncResult BeginCheckLoggedIn(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckLoggedIn", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// Returns slot 0 of the finished reply as the bool result, or rethrows a fault raised
        /// during the call.
        /// </summary>
        public bool EndCheckLoggedIn(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Logout, like Login, has no SoapHeader attribute, so the current DragnetAuthValue is not
        /// included. Nothing comes back, and local state, DragnetAuthValue included, is left
        /// exactly as it was.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/Logout", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Logout() {
            // The reply array is discarded because a void operation has nothing to unpack. A fault
            // still surfaces as an exception from Invoke.
            this.Invoke("Logout", new object[0]);
        }
        
        /// <summary>
        /// Asynchronous Logout; the matching EndLogout returns nothing but must still be called to
        /// observe a failure.
        /// </summary>
        public System.IAsyncResult BeginLogout(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Logout", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// EndInvoke is called only for its waiting and rethrowing; its results array is ignored.
        /// </summary>
        public void EndLogout(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Project listing takes no arguments, so the header alone identifies the request context.
        /// The projects arrive as an array in slot 1 and the int status in slot 0.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListProjects", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListProjects(out MantisProject[] mProjects) {
            // Even with an empty parameter list the reply layout is unchanged: slot 0 for the
            // return value, slot 1 for the out array.
            object[] results = this.Invoke("ListProjects", new object[0]);
            mProjects = ((MantisProject[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListProjects with an empty body; EndListProjects reads the projects.
        /// </summary>
        public System.IAsyncResult BeginListProjects(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListProjects", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// Waits for the BeginListProjects call and unpacks the same two slots as the synchronous
        /// form.
        /// </summary>
        public int EndListProjects(System.IAsyncResult asyncResult, out MantisProject[] mProjects) {
            object[] results = this.EndInvoke(asyncResult);
            mProjects = ((MantisProject[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// ListUsers, ListMilestones, ListCategories and ListGroups share one shape. An int pid
        /// goes in the body, the header carries DragnetAuthValue, and the reply gives an int status
        /// in slot 0 and a typed array in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListUsers", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListUsers(int pid, out MantisUser[] mUsers) {
            // pid is sent as a plain int element. The proxy does no range check, so zero or a
            // negative value reaches the service unchanged.
            object[] results = this.Invoke("ListUsers", new object[] {
                        pid});
            mUsers = ((MantisUser[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends the same single pid without blocking. The callback may be null, and asyncState is
        /// returned untouched on the IAsyncResult.
        /// </summary>
        public System.IAsyncResult BeginListUsers(int pid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListUsers", new object[] {
                        pid}, callback, asyncState);
        }
        
        /// <summary>
        /// Unpacks the user array from slot 1 once the call started by BeginListUsers completes.
        /// </summary>
        public int EndListUsers(System.IAsyncResult asyncResult, out MantisUser[] mUsers) {
            object[] results = this.EndInvoke(asyncResult);
            mUsers = ((MantisUser[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Same shape as ListUsers, with the project's milestones in slot 1 of the reply.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListMilestones", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListMilestones(int pid, out MantisMilestone[] mMilestones) {
            object[] results = this.Invoke("ListMilestones", new object[] {
                        pid});
            mMilestones = ((MantisMilestone[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous milestone listing; the pid is captured into the argument array at this
        /// moment, so later changes to the caller's variable have no effect.
        /// </summary>
        public System.IAsyncResult BeginListMilestones(int pid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListMilestones", new object[] {
                        pid}, callback, asyncState);
        }
        
        public int EndListMilestones(System.IAsyncResult asyncResult, out MantisMilestone[] mMilestones) {
            object[] results = this.EndInvoke(asyncResult);
            mMilestones = ((MantisMilestone[])(results[1]));
            return ((int)(results[0]));
        }

        /// <summary>
        /// Follows the per-project pattern. Changing pid changes only the single body element.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListCategories", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListCategories(int pid, out MantisCategory[] mCategories) {
            object[] results = this.Invoke("ListCategories", new object[] {
                        pid});
            mCategories = ((MantisCategory[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListCategories; EndListCategories returns the categories from slot 1.
        /// </summary>
        public System.IAsyncResult BeginListCategories(int pid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListCategories", new object[] {
                        pid}, callback, asyncState);
        }
        
        public int EndListCategories(System.IAsyncResult asyncResult, out MantisCategory[] mCategories) {
            object[] results = this.EndInvoke(asyncResult);
            mCategories = ((MantisCategory[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Follows the per-project pattern, with the groups in slot 1 and the status in slot 0.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListGroups", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListGroups(int pid, out MantisGroup[] mGroups) {
            object[] results = this.Invoke("ListGroups", new object[] {
                        pid});
            mGroups = ((MantisGroup[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListGroups, sending just the pid.
        /// </summary>
        public System.IAsyncResult BeginListGroups(int pid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListGroups", new object[] {
                        pid}, callback, asyncState);
        }
        
        public int EndListGroups(System.IAsyncResult asyncResult, out MantisGroup[] mGroups) {
            object[] results = this.EndInvoke(asyncResult);
            mGroups = ((MantisGroup[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// ListPriorities, ListStatusValues, ListPlatforms, ListTypes and ListTimeEstimateValues
        /// take no project argument. Each sends an empty body plus the header and returns its
        /// status in slot 0 and a typed array in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListPriorities", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListPriorities(out MantisPriority[] priorities) {
            object[] results = this.Invoke("ListPriorities", new object[0]);
            priorities = ((MantisPriority[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Asynchronous priority listing with an empty body; EndListPriorities reads slot 1.
        /// </summary>
        public System.IAsyncResult BeginListPriorities(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListPriorities", new object[0], callback, asyncState);
        }
        
        public int EndListPriorities(System.IAsyncResult asyncResult, out MantisPriority[] priorities) {
            object[] results = this.EndInvoke(asyncResult);
            priorities = ((MantisPriority[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Status values use the same empty-body layout as priorities.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListStatusValues", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListStatusValues(out MantisStatus[] statusValues) {
            object[] results = this.Invoke("ListStatusValues", new object[0]);
            statusValues = ((MantisStatus[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListStatusValues; nothing but the header is sent.
        /// </summary>
        public System.IAsyncResult BeginListStatusValues(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListStatusValues", new object[0], callback, asyncState);
        }
        
        public int EndListStatusValues(System.IAsyncResult asyncResult, out MantisStatus[] statusValues) {
            object[] results = this.EndInvoke(asyncResult);
            statusValues = ((MantisStatus[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Platform list, same empty-body layout; the MantisPlatform array is in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListPlatforms", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListPlatforms(out MantisPlatform[] platforms) {
            object[] results = this.Invoke("ListPlatforms", new object[0]);
            platforms = ((MantisPlatform[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListPlatforms.
        /// </summary>
        public System.IAsyncResult BeginListPlatforms(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListPlatforms", new object[0], callback, asyncState);
        }
        
        public int EndListPlatforms(System.IAsyncResult asyncResult, out MantisPlatform[] platforms) {
            object[] results = this.EndInvoke(asyncResult);
            platforms = ((MantisPlatform[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Item type list, same layout; slot 1 is cast to MantisItemType[].
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListTypes", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListTypes(out MantisItemType[] types) {
            object[] results = this.Invoke("ListTypes", new object[0]);
            types = ((MantisItemType[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListTypes.
        /// </summary>
        public System.IAsyncResult BeginListTypes(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListTypes", new object[0], callback, asyncState);
        }
        
        public int EndListTypes(System.IAsyncResult asyncResult, out MantisItemType[] types) {
            object[] results = this.EndInvoke(asyncResult);
            types = ((MantisItemType[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Time estimate values, same layout; the operation name on the wire is
        /// ListTimeEstimateValues, which the action string and the Invoke name must both match.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListTimeEstimateValues", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListTimeEstimateValues(out MantisTimeEstimate[] timeEstimates) {
            object[] results = this.Invoke("ListTimeEstimateValues", new object[0]);
            timeEstimates = ((MantisTimeEstimate[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// BeginInvoke looks up the synchronous method's SOAP metadata by this name string, so it
        /// has to equal the synchronous method name exactly.
        /// </summary>
        public System.IAsyncResult BeginListTimeEstimateValues(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListTimeEstimateValues", new object[0], callback, asyncState);
        }
        
        public int EndListTimeEstimateValues(System.IAsyncResult asyncResult, out MantisTimeEstimate[] timeEstimates) {
            object[] results = this.EndInvoke(asyncResult);
            timeEstimates = ((MantisTimeEstimate[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends two body elements, pid then summaryColumn, in that order. The string is passed
        /// through as given, with no check here, and the summaries return as a MilestoneSummary
        /// array in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListSummaries", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListSummaries(int pid, string summaryColumn, out MilestoneSummary[] summaries) {
            // The position of each entry must match the declared parameters, because the base
            // class pairs array entries with parameters by position.
            object[] results = this.Invoke("ListSummaries", new object[] {
                        pid,
                        summaryColumn});
            summaries = ((MilestoneSummary[])(results[1]));
            return ((int)(results[0]));
        }
        
        public System.IAsyncResult BeginListSummaries(int pid, string summaryColumn, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListSummaries", new object[] {
                        pid,
                        summaryColumn}, callback, asyncState);
        }
        
        /// <summary>
        /// The async counterpart reads the summaries from slot 1 exactly as the synchronous form
        /// does.
        /// </summary>
        public int EndListSummaries(System.IAsyncResult asyncResult, out MilestoneSummary[] summaries) {
            object[] results = this.EndInvoke(asyncResult);
            summaries = ((MilestoneSummary[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Per-project call whose only body element is pid. It returns a MilestoneAaG array in slot
        /// 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListAtAGlance", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListAtAGlance(int pid, out MilestoneAaG[] ataglance) {
            object[] results = this.Invoke("ListAtAGlance", new object[] {
                        pid});
            ataglance = ((MilestoneAaG[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListAtAGlance, sending just the pid.
        /// </summary>
        public System.IAsyncResult BeginListAtAGlance(int pid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListAtAGlance", new object[] {
                        pid}, callback, asyncState);
        }
        
        public int EndListAtAGlance(System.IAsyncResult asyncResult, out MilestoneAaG[] ataglance) {
            object[] results = this.EndInvoke(asyncResult);
            ataglance = ((MilestoneAaG[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Item-level calls from here on take an item id rather than a project id. ListItemForEdit
        /// returns a single MantisItem in slot 1, not an array.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListItemForEdit", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListItemForEdit(int itemid, out MantisItem item) {
            object[] results = this.Invoke("ListItemForEdit", new object[] {
                        itemid});
            // The MantisItem read here is the same type that ModifyItem and AddItem accept, so an
            // item fetched this way can be changed and sent back through those calls.
            item = ((MantisItem)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListItemForEdit, sending the item id.
        /// </summary>
        public System.IAsyncResult BeginListItemForEdit(int itemid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListItemForEdit", new object[] {
                        itemid}, callback, asyncState);
        }
        
        public int EndListItemForEdit(System.IAsyncResult asyncResult, out MantisItem item) {
            object[] results = this.EndInvoke(asyncResult);
            item = ((MantisItem)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Fetches one MantisItemFullDetail by item id. In wrapped style each element name comes
        /// from the parameter name, so this one is sent as itemID, with different casing from
        /// ListItemForEdit's itemid.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListItemFullDetails", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListItemFullDetails(int itemID, out MantisItemFullDetail mItem) {
            object[] results = this.Invoke("ListItemFullDetails", new object[] {
                        itemID});
            mItem = ((MantisItemFullDetail)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListItemFullDetails; the element name is again itemID.
        /// </summary>
        public System.IAsyncResult BeginListItemFullDetails(int itemID, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListItemFullDetails", new object[] {
                        itemID}, callback, asyncState);
        }
        
        public int EndListItemFullDetails(System.IAsyncResult asyncResult, out MantisItemFullDetail mItem) {
            object[] results = this.EndInvoke(asyncResult);
            mItem = ((MantisItemFullDetail)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends two body elements, pid then the bSendDetails flag. The proxy only forwards the
        /// flag and does not act on it. Results come back in slot 1 as a MantisItemExpanded array,
        /// the same element type QueryItems returns.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListMyOpenItems", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListMyOpenItems(int pid, bool bSendDetails, out MantisItemExpanded[] meiColl) {
            object[] results = this.Invoke("ListMyOpenItems", new object[] {
                        pid,
                        bSendDetails});
            meiColl = ((MantisItemExpanded[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListMyOpenItems, with both inputs fixed in the argument array when it is
        /// called.
        /// </summary>
        public System.IAsyncResult BeginListMyOpenItems(int pid, bool bSendDetails, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListMyOpenItems", new object[] {
                        pid,
                        bSendDetails}, callback, asyncState);
        }
        
        public int EndListMyOpenItems(System.IAsyncResult asyncResult, out MantisItemExpanded[] meiColl) {
            object[] results = this.EndInvoke(asyncResult);
            meiColl = ((MantisItemExpanded[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Takes two ints, msgID then attId, sends both as given, and returns one
        /// MantisItemAttachmentFullDetail in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListAttachmentInfo", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListAttachmentInfo(int msgID, int attId, out MantisItemAttachmentFullDetail maifd) {
            object[] results = this.Invoke("ListAttachmentInfo", new object[] {
                        msgID,
                        attId});
            maifd = ((MantisItemAttachmentFullDetail)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListAttachmentInfo. The two ids keep the same order as in the synchronous
        /// form.
        /// </summary>
        public System.IAsyncResult BeginListAttachmentInfo(int msgID, int attId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListAttachmentInfo", new object[] {
                        msgID,
                        attId}, callback, asyncState);
        }
        
        public int EndListAttachmentInfo(System.IAsyncResult asyncResult, out MantisItemAttachmentFullDetail maifd) {
            object[] results = this.EndInvoke(asyncResult);
            maifd = ((MantisItemAttachmentFullDetail)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Reads the audit trail for one item as an AuditTrail array in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ListItemAudit", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ListItemAudit(int itemid, out AuditTrail[] auditTrail) {
            object[] results = this.Invoke("ListItemAudit", new object[] {
                        itemid});
            auditTrail = ((AuditTrail[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ListItemAudit, sending the item id.
        /// </summary>
        public System.IAsyncResult BeginListItemAudit(int itemid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ListItemAudit", new object[] {
                        itemid}, callback, asyncState);
        }
        
        public int EndListItemAudit(System.IAsyncResult asyncResult, out AuditTrail[] auditTrail) {
            object[] results = this.EndInvoke(asyncResult);
            auditTrail = ((AuditTrail[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Serializes the whole MantisItemQueryFilter object as one body element, followed by the
        /// sendDetails flag. The filter's serializable members are all written, so changes to that
        /// type change the request. Matching items return in slot 1.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/QueryItems", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int QueryItems(MantisItemQueryFilter qf, bool sendDetails, out MantisItemExpanded[] items) {
            // The order filter then flag has to match the parameter list, because entries are
            // paired with parameters by position.
            object[] results = this.Invoke("QueryItems", new object[] {
                        qf,
                        sendDetails});
            items = ((MantisItemExpanded[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of QueryItems. The filter object is serialized when the request is built, not
        /// when this method returns, so mutating it while the call is pending can affect what is
        /// sent.
        /// </summary>
        public System.IAsyncResult BeginQueryItems(MantisItemQueryFilter qf, bool sendDetails, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("QueryItems", new object[] {
                        qf,
                        sendDetails}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the matching items from slot 1 and the status from slot 0 once the query
        /// completes.
        /// </summary>
        public int EndQueryItems(System.IAsyncResult asyncResult, out MantisItemExpanded[] items) {
            object[] results = this.EndInvoke(asyncResult);
            items = ((MantisItemExpanded[])(results[1]));
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends one MantisItem and gets back only an int, so the reply has just slot 0. No updated
        /// copy of the item returns, and the proxy leaves the object passed in unchanged.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ModifyItem", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ModifyItem(MantisItem mItem) {
            object[] results = this.Invoke("ModifyItem", new object[] {
                        mItem});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ModifyItem; EndModifyItem reads only the status.
        /// </summary>
        public System.IAsyncResult BeginModifyItem(MantisItem mItem, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ModifyItem", new object[] {
                        mItem}, callback, asyncState);
        }
        
        public int EndModifyItem(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends the item under the element name item, while ModifyItem uses mItem. Renaming either
        /// parameter changes its element name on the wire. Only the int status comes back.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/AddItem", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int AddItem(MantisItem item) {
            object[] results = this.Invoke("AddItem", new object[] {
                        item});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of AddItem.
        /// </summary>
        public System.IAsyncResult BeginAddItem(MantisItem item, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddItem", new object[] {
                        item}, callback, asyncState);
        }
        
        public int EndAddItem(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Sends an int array of item ids, one MantisItemComment and the bResolve flag. Unlike most
        /// operations here, the return value is itself an int array in slot 0, and there is no out
        /// slot.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/UpdateItemsFromSCC", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int[] UpdateItemsFromSCC(int[] itemIDs, MantisItemComment comment, bool bResolve) {
            object[] results = this.Invoke("UpdateItemsFromSCC", new object[] {
                        itemIDs,
                        comment,
                        bResolve});
            // Slot 0 is cast to int[] and handed back as is. The proxy does not compare its length
            // with itemIDs.
            return ((int[])(results[0]));
        }
        
        public System.IAsyncResult BeginUpdateItemsFromSCC(int[] itemIDs, MantisItemComment comment, bool bResolve, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("UpdateItemsFromSCC", new object[] {
                        itemIDs,
                        comment,
                        bResolve}, callback, asyncState);
        }
        
        /// <summary>
        /// The async form yields the same int array from slot 0.
        /// </summary>
        public int[] EndUpdateItemsFromSCC(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int[])(results[0]));
        }
        
        /// <summary>
        /// Sends an item array together with one comment, and the reply has only the int status in
        /// slot 0.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/BatchModifyItems", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int BatchModifyItems(MantisItem[] items, MantisItemComment comment) {
            object[] results = this.Invoke("BatchModifyItems", new object[] {
                        items,
                        comment});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of BatchModifyItems, with the array and comment fixed in the argument array.
        /// </summary>
        public System.IAsyncResult BeginBatchModifyItems(MantisItem[] items, MantisItemComment comment, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("BatchModifyItems", new object[] {
                        items,
                        comment}, callback, asyncState);
        }
        
        public int EndBatchModifyItems(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Takes the same inputs as BatchModifyItems, an item array plus one comment, but slot 0 of
        /// the reply is an int array rather than a single int. The array element is named mItems,
        /// not items.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/AddCheckinComments", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int[] AddCheckinComments(MantisItem[] mItems, MantisItemComment comment) {
            object[] results = this.Invoke("AddCheckinComments", new object[] {
                        mItems,
                        comment});
            return ((int[])(results[0]));
        }
        
        /// <summary>
        /// Begin half of AddCheckinComments.
        /// </summary>
        public System.IAsyncResult BeginAddCheckinComments(MantisItem[] mItems, MantisItemComment comment, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddCheckinComments", new object[] {
                        mItems,
                        comment}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the int array from slot 0 of the finished reply.
        /// </summary>
        public int[] EndAddCheckinComments(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int[])(results[0]));
        }
        
        /// <summary>
        /// Sends the item and the comment as two body elements, in that order. Only the int status
        /// comes back.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/AddItemComment", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int AddItemComment(MantisItem item, MantisItemComment comment) {
            object[] results = this.Invoke("AddItemComment", new object[] {
                        item,
                        comment});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of AddItemComment, sending item then comment.
        /// </summary>
        public System.IAsyncResult BeginAddItemComment(MantisItem item, MantisItemComment comment, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddItemComment", new object[] {
                        item,
                        comment}, callback, asyncState);
        }
        
        public int EndAddItemComment(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// No item or id argument goes with the comment, so the service receives only the fields
        /// set on the MantisItemComment itself.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/ModifyItemComment", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int ModifyItemComment(MantisItemComment comment) {
            object[] results = this.Invoke("ModifyItemComment", new object[] {
                        comment});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ModifyItemComment.
        /// </summary>
        public System.IAsyncResult BeginModifyItemComment(MantisItemComment comment, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ModifyItemComment", new object[] {
                        comment}, callback, asyncState);
        }
        
        public int EndModifyItemComment(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Deletion is addressed only by two ints, itemid then commentid. The proxy sends them
        /// without checks and returns the status from slot 0.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.dorlaren.com/schemas/dragnet/DeleteItemComment", RequestNamespace="http://www.dorlaren.com/schemas/dragnet", ResponseNamespace="http://www.dorlaren.com/schemas/dragnet", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("DragnetAuthValue")]
        public int DeleteItemComment(int itemid, int commentid) {
            object[] results = this.Invoke("DeleteItemComment", new object[] {
                        itemid,
                        commentid});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Begin half of DeleteItemComment, keeping the same id order as the synchronous form.
        /// </summary>
        public System.IAsyncResult BeginDeleteItemComment(int itemid, int commentid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("DeleteItemComment", new object[] {
                        itemid,
                        commentid}, callback, asyncState);
        }
        
        /// <summary>
        /// Waits for the reply and returns its slot 0 status, or rethrows a fault raised by the
        /// call.
        /// </summary>
        public int EndDeleteItemComment(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
    }
}
