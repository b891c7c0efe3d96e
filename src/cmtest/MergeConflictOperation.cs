/*
 * Declares an enum of four change kinds, implicitly numbered 0 through 3.
 */
namespace cmtest {

    public enum MergeConflictOperation {
        Added,
        Modified,
        Deleted,
        Moved,
    }
}
