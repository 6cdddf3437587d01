/*
 * Extends the shared user profile with a Mivomex account's tokens, role code, names and joined
 * classrooms. Role derives from the role code: any value other than ROLE_TEACHER, including null,
 * counts as a student. Classrooms starts as an empty list, not null.
 */
using System.Collections.Generic;

namespace ValroVan.CyleDor {
    public class MivomexUserProfile : UserProfile {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string MivomexRoleCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public enum UserRole {
            Student,
            Teacher
        }
        public UserRole Role {
            get {
                return MivomexRoleCode == "ROLE_TEACHER"
                    ? UserRole.Teacher
                    : UserRole.Student;
            }
        }
        public List<MivomexClassroom> Classrooms { get; set; } = new List<MivomexClassroom>();
    }
}
