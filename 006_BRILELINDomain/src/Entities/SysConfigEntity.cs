/*
 * Holds one row of numbered configuration values, an ID plus Config1 through Config20, as plain
 * get/set properties over private fields with no validation or parsing. The slots carry no names
 * or types beyond string here, so which setting lives in which slot is not visible from this
 * class; unset slots read as null and ID as 0. Clone returns a shallow copy.
 */
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// 基础配置信息表
    /// </summary>
    public class SysConfigEntity : IAggregateRoot
    {
        /// <summary>
        /// ID is a plain int with no generation here, so a new instance reports 0 until it is
        /// assigned.
        /// </summary>
        int ID_Field;
        public int ID
        {
            get { return ID_Field; }
            set { ID_Field = value; }
        }
        /// <summary>
        /// Every ConfigN value is text, so numeric or boolean settings must be parsed by whoever
        /// reads them, and null or empty slots handled there. Each property maps one-to-one to its
        /// own field; for example, Config7 reads and writes only Config7_Field.
        /// </summary>
        string Config1_Field;
        public string Config1
        {
            get { return Config1_Field; }
            set { Config1_Field = value; }
        }
        string Config2_Field;
        public string Config2
        {
            get { return Config2_Field; }
            set { Config2_Field = value; }
        }
        string Config3_Field;
        public string Config3
        {
            get { return Config3_Field; }
            set { Config3_Field = value; }
        }
        string Config4_Field;
        public string Config4
        {
            get { return Config4_Field; }
            set { Config4_Field = value; }
        }
        string Config5_Field;
        public string Config5
        {
            get { return Config5_Field; }
            set { Config5_Field = value; }
        }
        string Config6_Field;
        public string Config6
        {
            get { return Config6_Field; }
            set { Config6_Field = value; }
        }
        string Config7_Field;
        public string Config7
        {
            get { return Config7_Field; }
            set { Config7_Field = value; }
        }
        string Config8_Field;
        public string Config8
        {
            get { return Config8_Field; }
            set { Config8_Field = value; }
        }
        string Config9_Field;
        public string Config9
        {
            get { return Config9_Field; }
            set { Config9_Field = value; }
        }
        string Config10_Field;
        public string Config10
        {
            get { return Config10_Field; }
            set { Config10_Field = value; }
        }
        string Config11_Field;
        public string Config11
        {
            get { return Config11_Field; }
            set { Config11_Field = value; }
        }
        string Config12_Field;
        public string Config12
        {
            get { return Config12_Field; }
            set { Config12_Field = value; }
        }
        string Config13_Field;
        public string Config13
        {
            get { return Config13_Field; }
            set { Config13_Field = value; }
        }
        string Config14_Field;
        public string Config14
        {
            get { return Config14_Field; }
            set { Config14_Field = value; }
        }
        string Config15_Field;
        public string Config15
        {
            get { return Config15_Field; }
            set { Config15_Field = value; }
        }
        string Config16_Field;
        public string Config16
        {
            get { return Config16_Field; }
            set { Config16_Field = value; }
        }
        string Config17_Field;
        public string Config17
        {
            get { return Config17_Field; }
            set { Config17_Field = value; }
        }
        string Config18_Field;
        public string Config18
        {
            get { return Config18_Field; }
            set { Config18_Field = value; }
        }
        string Config19_Field;
        public string Config19
        {
            get { return Config19_Field; }
            set { Config19_Field = value; }
        }
        /// <summary>
        /// Config20 is the last slot, and the class has exactly twenty, so storing another setting
        /// means adding a new field and property pair.
        /// </summary>
        string Config20_Field;
        public string Config20
        {
            get { return Config20_Field; }
            set { Config20_Field = value; }
        }
        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public IAggregateRoot Clone()
        {
            // MemberwiseClone copies the int and the twenty string references; strings are
            // immutable, so assigning a ConfigN on the copy leaves the original unchanged. The
            // result is typed as IAggregateRoot and needs a cast back to SysConfigEntity.
            return (IAggregateRoot)this.MemberwiseClone();
        }
    }
}
