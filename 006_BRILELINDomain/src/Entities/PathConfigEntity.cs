/*
 * Pairs an NSRSBH value with an XMLPATH string and an integer ID as a plain settable record, with
 * no validation or behaviour of its own.
 */
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    public class PathConfigEntity : IAggregateRoot, IEntity
    {
        public int ID { get; set; }
        public string NSRSBH { get; set; }
        public string BYZD1 { get; set; }
        public string XMLPATH { get; set; }
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
