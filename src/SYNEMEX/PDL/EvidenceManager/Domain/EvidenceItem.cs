using System;

namespace SYNEMEX.PDL.EvidenceManager.Domain
{
    /// <summary>
    /// Evidence asked for a competency (PrimaryObjectId) in a framework (SecondaryObjectId); a
    /// null EvidenceType means no evidence is needed.
    /// </summary>
    public class EvidenceItem
    {
        public enum EvidenceObjectType
        {
            Journal,
            Evidence,
            Competency,
            Framework,
            Objective,
            PlainEnglish,
            Technical,
            BehaviouralCompetency,
            CompetencyUnderstanding,
            Learner,
            Supervisor
        }

        public Guid? Id { get; set; }
        public Guid PrimaryObjectId { get; set; }
        public Guid? SecondaryObjectId { get; set; }
        public EvidenceObjectType? EvidenceType { get; set; }
        public bool Mandatory { get; set; }
        public bool Active { get; set; }
        public DateTime Updated { get; set; }
    }

    /// <summary>A learner's answer to an evidence item.</summary>
    public class EvidenceResponse
    {
        public Guid? Id { get; set; }
    }
}
