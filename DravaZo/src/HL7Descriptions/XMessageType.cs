/*
 * Builds the list of segments that a message structure can hold and gives a readable description
 * of a structure's trigger event. GetAllSegments starts from the structure's own name. It walks
 * the schema references that XsdManager returns and goes down into any reference prefixed with
 * that name, so groups are flattened into one list in the order they are first seen. The only
 * state is the constructor's arguments, which never change. The description lookup is static,
 * needs no schema and works only from the structure name.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// A message structure, e.g. ADT_A01, with the segments and segment groups that it holds.
    /// </summary>
    public class XMessageType
    {
        /// <summary>
        /// Every schema lookup in GetAllSegments goes through this instance, so if it was given as
        /// null the first call to GetAllSegments throws a NullReferenceException.
        /// </summary>
        private readonly XsdManager xsdManager;

        /// <summary>
        /// Name is both the element where the segment walk begins and the prefix that marks which
        /// references are groups, so it has to be spelled exactly as the schema spells the
        /// structure.
        /// </summary>
        public XMessageType(XsdManager xsdManager, string name, string description)
        {
            this.xsdManager = xsdManager;
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Every segment that the structure can hold, including those in its groups, once each, in order
        /// </summary>
        public List<XSegment> GetAllSegments()
        {
            // A new list is built on each call, so a caller may change the result without
            // affecting later calls or other callers.
            var segments = new List<XSegment>();
            AddSegments(Name, segments);
            return segments;
        }

        /// <summary>
        /// Depth-first recursion: a group's segments are added where the group appears among its
        /// siblings, before any segment that follows it. Recursion ends when a content holds no
        /// references whose names start with the structure's name.
        /// </summary>
        private void AddSegments(string elementName, List<XSegment> segments)
        {
            // The element name is first mapped to its content name, and that content's references
            // are then visited in schema order.
            foreach (var reference in xsdManager.GetReferences(xsdManager.GetContentName(elementName)))
            {
                // The comparison is ordinal and case-sensitive. With Name ADT_A01, the reference
                // ADT_A01.INSURANCE is walked as a group, while a reference such as PID falls
                // through and is looked up as a segment.
                if (reference.StartsWith(Name + ".", StringComparison.Ordinal))
                {// A group of segments, e.g. ADT_A01.INSURANCE
                    AddSegments(reference, segments);
                    continue;
                }
                // References that yield no segment are skipped without error. List.Contains keeps
                // only the first occurrence, so a segment found both at the top level and again
                // inside a later group stays at its first position.
                var segment = xsdManager.GetSegment(reference);
                if (segment != null && !segments.Contains(segment))
                    segments.Add(segment);
            }
        }

        /// <summary>
        /// Describes the trigger event of a message type and event, e.g. ADT_A04 (MSH-9.1 and MSH-9.2 joined by _)
        /// </summary>
        public static string GetMessageTypeDescription(string structureType)
        {
            // Every acknowledgment structure gets the same text, whatever its event, e.g. ACK_A01
            // and ACK_R01 both return General acknowledgment. This check runs before the table, so
            // no ACK entry is needed there. A null structureType throws here.
            if (structureType.StartsWith("ACK_", StringComparison.Ordinal))
                return "General acknowledgment";

            // The switch matches the whole string exactly and case-sensitively: adt_a01, or
            // ADT_A01 with trailing spaces, matches no case and falls to the default.
            switch (structureType)
            {
                case "ADT_A01": return "Admit/visit notification";
                case "ADT_A02": return "Transfer a patient";
                case "ADT_A03": return "Discharge/end visit";
                case "ADT_A04": return "Register a patient";
                case "ADT_A05": return "Pre-admit a patient";
                case "ADT_A06": return "Change an outpatient to an inpatient";
                case "ADT_A07": return "Change an inpatient to an outpatient";
                case "ADT_A08": return "Update patient information";
                case "ADT_A09": return "Patient departing - tracking";
                case "ADT_A10": return "Patient arriving - tracking";
                case "ADT_A11": return "Cancel admit/visit notification";
                case "ADT_A12": return "Cancel transfer";
                case "ADT_A13": return "Cancel discharge/end visit";
                case "ADT_A14": return "Pending admit";
                case "ADT_A15": return "Pending transfer";
                case "ADT_A16": return "Pending discharge";
                case "ADT_A17": return "Swap patients";
                case "ADT_A18": return "Merge patient information";
                case "ADT_A20": return "Bed status update";
                case "ADT_A21": return "Patient goes on a leave of absence";
                case "ADT_A22": return "Patient returns from a leave of absence";
                case "ADT_A23": return "Delete a patient record";
                case "ADT_A24": return "Link patient information";
                case "ADT_A25": return "Cancel pending discharge";
                case "ADT_A26": return "Cancel pending transfer";
                case "ADT_A27": return "Cancel pending admit";
                case "ADT_A28": return "Add person information";
                case "ADT_A29": return "Delete person information";
                case "ADT_A30": return "Merge person information";
                case "ADT_A31": return "Update person information";
                case "ADT_A32": return "Cancel patient arriving - tracking";
                case "ADT_A33": return "Cancel patient departing - tracking";
                case "ADT_A34": return "Merge patient information - patient ID only";
                case "ADT_A35": return "Merge patient information - account number only";
                case "ADT_A36": return "Merge patient information - patient ID and account number";
                case "ADT_A37": return "Unlink patient information";
                case "ADT_A38": return "Cancel pre-admit";
                case "ADT_A39": return "Merge person - patient ID";
                case "ADT_A40": return "Merge patient - patient identifier list";
                case "ADT_A41": return "Merge account - patient account number";
                case "ADT_A42": return "Merge visit - visit number";
                case "ADT_A43": return "Move patient information - patient identifier list";
                case "ADT_A44": return "Move account information - patient account number";
                case "ADT_A45": return "Move visit information - visit number";
                case "ADT_A46": return "Change patient ID";
                case "ADT_A47": return "Change patient identifier list";
                case "ADT_A48": return "Change alternate patient ID";
                case "ADT_A49": return "Change patient account number";
                case "ADT_A50": return "Change visit number";
                case "ADT_A51": return "Change alternate visit ID";
                case "ADT_A52": return "Cancel leave of absence for a patient";
                case "ADT_A53": return "Cancel patient returns from a leave of absence";
                case "ADT_A54": return "Change attending doctor";
                case "ADT_A55": return "Cancel change attending doctor";
                case "ADT_A60": return "Update allergy information";
                case "ADT_A61": return "Change consulting doctor";
                case "ADT_A62": return "Cancel change consulting doctor";
                case "QRY_A19": return "Patient query";
                case "ORU_R01": return "Unsolicited transmission of an observation message";
                case "ORM_O01": return "Order message";
                case "ORR_O02": return "Order response";
                case "OML_O21": return "Laboratory order";
                case "ORL_O22": return "General laboratory order response";
                case "RDE_O11": return "Pharmacy/treatment encoded order";
                case "SIU_S12": return "Notification of new appointment booking";
                case "SIU_S13": return "Notification of appointment rescheduling";
                case "SIU_S14": return "Notification of appointment modification";
                case "SIU_S15": return "Notification of appointment cancellation";
                case "SIU_S16": return "Notification of appointment discontinuation";
                case "SIU_S17": return "Notification of appointment deletion";
                case "SIU_S26": return "Notification that patient did not show up for scheduled appointment";
                case "MDM_T01": return "Original document notification";
                case "MDM_T02": return "Original document notification and content";
                case "MDM_T03": return "Document status change notification";
                case "MDM_T04": return "Document status change notification and content";
                case "MDM_T05": return "Document addendum notification";
                case "MDM_T06": return "Document addendum notification and content";
                case "MDM_T07": return "Document edit notification";
                case "MDM_T08": return "Document edit notification and content";
                case "MDM_T09": return "Document replacement notification";
                case "MDM_T10": return "Document replacement notification and content";
                case "MDM_T11": return "Document cancel notification";
                case "DFT_P03": return "Post detail financial transaction";
                case "BAR_P01": return "Add patient accounts";
                case "BAR_P05": return "Update account";
                case "VXU_V04": return "Unsolicited vaccination record update";
                // Structures not in the table, including any names whose events are missing from
                // the list above, return an empty string rather than null, so the result can be
                // used as text without a null check.
                default: return "";
            }
        }
    }
}
