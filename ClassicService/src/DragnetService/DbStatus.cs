namespace ClassicService.DragnetService {
	using System.Xml.Serialization;
	using System.Web.Services.Protocols;
	

    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
    public enum DbStatus {
        
        /// <remarks/>
        Inactive,
        
        /// <remarks/>
        System,
        
        /// <remarks/>
        User,
    }
}
