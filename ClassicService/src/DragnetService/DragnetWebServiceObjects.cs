/*
 * Defines the data contracts of an XML web service: classes that hold only public fields, which
 * XmlSerializer maps to elements in one shared schema namespace, plus a SOAP header type that
 * carries a token. No type here has methods, so all behavior comes from serialization rules. Each
 * public field becomes a child element. The XmlInclude attributes on base classes let a field or
 * array declared as a base type carry a derived instance, written with an xsi:type marker. The
 * item model is a hierarchy rooted at ItemPost: MantisItemComment on one side, and MantisItemBase
 * on the other, which branches into MantisItem and into MantisItemExpanded and
 * MantisItemFullDetail.
 */
using System;
using System.Xml.Serialization;
using System.Web.Services.Protocols;

namespace ClassicService.DragnetService {
    /// <summary>
    /// Deriving from SoapHeader lets a web method bind this class to a SOAP header, so Token
    /// travels in the message header rather than in the body.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet", IsNullable = false)]
    public class DragnetAuth : System.Web.Services.Protocols.SoapHeader {
        public string Token;
    }

    /// <summary>
    /// Has no fields, so each instance serializes as an empty element, and an array of these
    /// conveys only how many entries it holds.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemQuerySort {
    }
    
    /// <summary>
    /// Query criteria sent as one object. Reference-typed fields (strings and int arrays) that are
    /// left null are left out of the XML. Value-typed fields are always written with their current
    /// value.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemQueryFilter {
        public byte DateItemAreas;
        
        public int RowLimit;
        
        public bool CaseSensitiveKeywords;
        
        public bool AllInclusiveKeywords;
        
        /// <summary>
        /// DateTime is a value type, so an unset DateFrom or DateTo is still sent as
        /// DateTime.MinValue; the receiver sees that value, not a missing element.
        /// </summary>
        public System.DateTime DateFrom;
        
        public System.DateTime DateTo;
        
        public string Keywords;
        
        public byte KeywordAreas;
        
        /// <summary>
        /// Each int array becomes a wrapper element with one int child per entry. An empty array
        /// writes an empty wrapper, unlike null, which writes nothing.
        /// </summary>
        public int[] Types;
        
        public int[] Statuses;
        
        public int[] Priorities;
        
        public int[] Assignees;
        
        public int[] Reporters;
        
        public int[] TimeEstimates;
        
        public int[] Projects;
        
        public int[] Platforms;
        
        public string Version;
        
        public string CustomLabel1;
        
        public string CustomLabel2;
        
        public int ProjectLevelFilterID;
        
        public int[] Categories;
        
        public int[] Milestones;
        
        /// <summary>
        /// Holds MantisItemQuerySort entries, which carry no data of their own.
        /// </summary>
        public MantisItemQuerySort[] Sorts;
    }
    
    /// <summary>
    /// One recorded field change. OldValue and NewValue are strings, whatever the type of the field
    /// named in FieldName.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class AuditTrail {
        public int ID;
        
        public int UID;
        
        public string UserLogin;
        
        public System.DateTime WhenChanged;
        
        public string FieldName;
        
        public string OldValue;
        
        public string NewValue;
    }

    /// <summary>
    /// One path within a VaultChangeSet. ID, Version and ObjVerID are long, so both ends need
    /// 64-bit storage for them.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class VaultChangeSetItem {
        public string FullPath;
        
        public long ID;
        
        public long Version;
        
        public long ObjVerID;
    }
    
    /// <summary>
    /// Groups VaultChangeSetItem entries under RepID and TxID; a MantisItemComment refers to one
    /// through its VaultChangeSet field.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class VaultChangeSet {
        public int RepID;
        
        public long TxID;
        
        public VaultChangeSetItem[] VaultChangeSetItems;
        
        public int StatusCode;
    }

    /// <summary>
    /// This MarshalByRefObject is its own abstract class in this namespace, not
    /// System.MarshalByRefObject; code inside ClassicService.DragnetService that names it resolves
    /// here. The XmlInclude makes Stream known to the serializer wherever this base type is
    /// declared.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(Stream))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public abstract class MarshalByRefObject {
    }
    
    /// <summary>
    /// Likewise not System.IO.Stream: within this namespace Stream means this class, and Position
    /// is its only serialized field. Being abstract, it cannot be created when reading, so an
    /// incoming element must name a concrete derived type.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public abstract class Stream : MarshalByRefObject {
        public long Position;
    }

    /// <summary>
    /// The XmlInclude of MantisItemAttachmentFullDetail lets arrays declared as
    /// MantisItemAttachment[], such as MantisItemComment.Attachments, carry full-detail entries.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemAttachmentFullDetail))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemAttachment {
        public int MsgID;
        
        public int AttID;
        
        public string FileName;
        
        public string Description;
        
        public int StatusCode;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemAttachmentFullDetail : MantisItemAttachment {
        public int FileCRC;
        
        public long FileLength;
        
        public string ContentType;
        
        /// <summary>
        /// Typed as this namespace's abstract Stream, so on the wire it holds only a Position
        /// value.
        /// </summary>
        public Stream AttStream;
    }
    
    /// <summary>
    /// Lists every subclass shown here, including indirect ones, so a field of type ItemPost can
    /// carry any of them. A new subclass sent through an ItemPost-typed field must be added here
    /// too, or XmlSerializer throws because the type was not expected.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemBase))]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemComment))]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemExpanded))]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemFullDetail))]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItem))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class ItemPost {
        public int ID;
        
        public int MsgID;
        
        public bool Html;
        
        public string Subject;
        
        public string Content;
    }
    
    /// <summary>
    /// A comment on an item that can also add and remove attachments and link a VaultChangeSet.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemComment : ItemPost {
        public int UID;
        
        public string UserLogin;
        
        public System.DateTime Posted;
        
        public MantisItemAttachment[] Attachments;
        
        /// <summary>
        /// Added attachments use the full-detail type, which carries CRC, length, content type and
        /// AttStream; deleted ones use only the basic type.
        /// </summary>
        public MantisItemAttachmentFullDetail[] AddedAttachments;
        
        public MantisItemAttachment[] DeletedAttachments;
        
        public VaultChangeSet VaultChangeSet;
    }

    /// <summary>
    /// Holds an item's fields as numeric IDs; the expanded subclasses add the matching labels. The
    /// XmlInclude list repeats ItemPost's for this level, so fields typed as MantisItemBase accept
    /// all three subclasses.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(MantisItem))]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemExpanded))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemFullDetail))]
    public class MantisItemBase : ItemPost {
        public int TypeID;
        
        public int PlatformID;
        
        public string Description;
        
        public int StatusID;
        
        public int AssigneeID;
        
        public int ProjectID;
        
        public int CategoryID;
        
        public int MilestoneID;
        
        public int PriorityID;
        
        public int TimeEstimateID;
        
        public System.DateTime Created;
        
        public System.DateTime LastModified;
        
        public int ReporterID;
        
        public string Details;
        
        public string Version;
        
        public string Custom1;
        
        public string Custom2;
        
        public int LastModifiedUID;
        
        public string LastModifiedUser;
        
        public System.DateTime LastCommented;
        
        public int LastCommentedUID;
        
        public string LastCommentedUser;
    }
    
    /// <summary>
    /// Adds a string label beside each ID inherited from MantisItemBase, for example Status beside
    /// StatusID, plus MilestoneDate and TimeEstimateHours.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(MantisItemFullDetail))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemExpanded : MantisItemBase {
        public string Type;
        
        public string Status;
        
        public string Assignee;
        
        public string Project;
        
        public string Category;
        
        public string Milestone;
        
        public string Priority;
        
        public string Platform;
        
        public string TimeEstimate;
        
        public string Reporter;
        
        public System.DateTime MilestoneDate;
        
        public int TimeEstimateHours;
    }
    
    /// <summary>
    /// Top of this branch: everything in MantisItemExpanded plus the item's attachments and comment
    /// list.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemFullDetail : MantisItemExpanded {
        public MantisItemAttachment[] Attachments;
        
        public MantisItemComment[] Comments;
    }
    
    /// <summary>
    /// Derives from MantisItemBase, not MantisItemExpanded, so it carries IDs without labels. It
    /// adds one ChangeComment and the attachments added and removed.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItem : MantisItemBase {
        public MantisItemComment ChangeComment;
        
        public MantisItemAttachmentFullDetail[] AddedAttachments;
        
        public MantisItemAttachment[] DeletedAttachments;
    }
    
    /// <summary>
    /// Per-milestone int counters, alongside the milestone's ID and name.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MilestoneAaG {
        public int MilestoneID;
        
        public string Milestone;
        
        public int OpenItems;
        
        public int HoursRemaining;
        
        public int NotEstimated;
        
        public int Urgent;
        
        public int Unassigned;
        
        public int MyItems;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class SummaryItem {
    }

    /// <summary>
    /// SummaryRows holds SummaryItem entries, which have no fields, so the XML shows only how many
    /// there are.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MilestoneSummary {
        public int MilestoneID;
        
        public string Milestone;
        
        public System.DateTime GoalDate;
        
        public SummaryItem[] SummaryRows;
    }

    /// <summary>
    /// This type and the lookup types after it share the ID, Label and Status shape;
    /// MantisTimeEstimate also carries Hours.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisTimeEstimate {
        
        public int Hours;
        
        public int ID;
        
        public string Label;
        
        public DbStatus Status;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisItemType {
        
        public int ID;
        
        public string Label;
        
        public DbStatus Status;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisPlatform {
        
        public int ID;
        
        public string Label;
        
        public DbStatus Status;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisStatus {
        
        public int ID;
        
        public string Label;
        
        public DbStatus Status;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisPriority {
        
        public int ID;
        
        public string Label;
        
        public DbStatus Status;
    }

    /// <summary>
    /// Unlike the lookup types above, it has no Status. It links a project and a developer by ID
    /// and repeats their names.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisCategory {
        
        public int ID;
        
        public string Label;
        
        public int DeveloperID;
        
        public int ProjectID;
        
        public string ProjectName;
        
        public string DeveloperName;
    }

    /// <summary>
    /// Uses an Active flag instead of a Status field, and refers to a project through ProjectID.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisMilestone {
        
        public int ID;
        
        public string Name;
        
        public string Description;
        
        public System.DateTime GoalDate;
        
        public bool Active;
        
        public int ProjectID;
    }

    /// <summary>
    /// Members holds MantisUser objects, whose Groups can hold MantisGroup objects, so the object
    /// graph can loop. XmlSerializer writes only trees and throws on a circular reference, so a
    /// group that appears again under one of its own members cannot be sent as it is.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisGroup {
        
        public int ID;
        
        public string Name;
        
        public string Description;
        
        public MantisUser[] Members;
        
        public int ProjectID;
        
        public string ProjectName;

        public DbStatus Status;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisUser {
        
        public int ID;
        
        public string Login;
        
        public string Name;
        
        public string Email;
        
        public string Password;
        
        public int AuthScheme;
        
        public bool HtmlEmail;
        
        public int DefaultProject;
        
        public bool Active;
        
        public MantisGroup[] Groups;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.dorlaren.com/schemas/dragnet")]
    public class MantisProject {
        
        public string Name;
        
        public string Description;
        
        public bool Active;
        
        public int ID;
    }
}
