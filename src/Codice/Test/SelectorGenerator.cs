/*
 * Builds a selector text for a test workspace from a SelectorTypes value and positional arguments.
 * The constructor passes both to ExtractSelectorInfo. That method picks a composite format string
 * for the type, copies some arguments into the public fields, and then fills the format with
 * string.Format into SelectorString. The format pieces are joined with only spaces between them,
 * so the result is a single line. Callers read the fields after construction, and nothing else
 * changes them.
 */
using System;

namespace Codice.Test
{
    public class SelectorGenerator
    {
        /// <summary>
        /// Set from args[0] only by the SELECTOR, SelectorLoadTest, SELECTOR_ON_LABEL,
        /// SELECTOR_MAIN_ON_LABEL, SELECTOR_BRANCH_LABEL, SELECTOR_CHILD and
        /// SELECTOR_CHILD_ON_LABEL cases; every other type leaves it null.
        /// </summary>
        public string SelectorRepository;
        /// <summary>
        /// The finished selector text, written last in ExtractSelectorInfo after the case has
        /// chosen its format.
        /// </summary>
        public string SelectorString;
        /// <summary>
        /// Branch spec with a br: prefix, set only for SELECTOR and SelectorLoadTest (br:/main) and
        /// for the two SELECTOR_CHILD cases (br:/main/ plus args[1]); null for every other type.
        /// </summary>
        public string SelectorBranch;
        /// <summary>
        /// Label taken from args[1] for SELECTOR_ON_LABEL and SELECTOR_MAIN_ON_LABEL, or from
        /// args[2] for SELECTOR_BRANCH_LABEL and SELECTOR_CHILD_ON_LABEL; null otherwise.
        /// </summary>
        public string SelectorLabel;

        /// <summary>
        /// All the work happens here, so an unknown type or too few args throws from the
        /// constructor and no instance is returned.
        /// </summary>
        public SelectorGenerator(SelectorTypes selector, params string[] args)
        {
            ExtractSelectorInfo(selector, args);
        }

        /// <summary>
        /// Each case needs at least as many args as its highest placeholder index plus one. With
        /// fewer, string.Format throws a FormatException, and cases that read args directly throw
        /// IndexOutOfRangeException first, for example when no args are given at all. Extra args
        /// are ignored.
        /// </summary>
        void ExtractSelectorInfo(SelectorTypes type, string[] args)
        {
            // Every case that breaks assigns this and the default throws, so the compiler sees it
            // as definitely assigned at the final Format call.
            string selectorFormat;

            switch (type)
            {
                // Both types share one format and need only args[0]. For example, args {"rep"}
                // gives repository "rep" followed by path "/", branch "/main" and checkout
                // "/main", and sets SelectorBranch to br:/main.
                case SelectorTypes.SELECTOR:
                case SelectorTypes.SelectorLoadTest:
                    selectorFormat = "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     branch \"/main\"" +
                        "     checkout \"/main\" ";
                    SelectorBranch = "br:/main";
                    SelectorRepository = args[0];
                    break;
                // Uses the short keyword rep and writes no checkout rule; needs two args, the
                // repository then the label.
                case SelectorTypes.SELECTOR_ON_LABEL:
                    selectorFormat = "rep \"{0}\"" +
                        "   path \"/\"" +
                        "     label \"{1}\" ";
                    SelectorRepository = args[0];
                    SelectorLabel = args[1];
                    break;
                // Takes the same two args as SELECTOR_ON_LABEL but adds a checkout to /main after
                // the label.
                case SelectorTypes.SELECTOR_MAIN_ON_LABEL:
                    selectorFormat = "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     label \"{1}\"" +
                        "      checkout \"/main\"  ";
                    SelectorRepository = args[0];
                    SelectorLabel = args[1];
                    break;
                // {1} appears twice, so one branch fills both the branch and checkout rules; needs
                // three args: repository, branch, label. SelectorBranch is not set here.
                case SelectorTypes.SELECTOR_BRANCH_LABEL:
                    selectorFormat = "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     branch \"{1}\"" +
                        " label \"{2}\"" +
                        "      checkout \"{1}\"  ";
                    SelectorRepository = args[0];
                    SelectorLabel = args[2];
                    break;
                // The format writes a slash before {1}, so args[1] is given without its leading
                // slash; none of the public fields is set here.
                case SelectorTypes.SELECTOR_NO_MAIN:
                    selectorFormat = "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     smartbranch \"/{1}\"";
                    break;
                // Writes two rules on path "/", first branch /{1} and then /main, both checking
                // out to /main; needs two args.
                case SelectorTypes.SELECTOR_TASK_TO_MAIN:
                    selectorFormat = "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     branch \"/{1}\"" +
                        "     checkout \"/main\"" +
                        "    path \"/\"" +
                        "      branch \"/main\"" +
                        "     checkout \"/main\"  ";
                    break;
                // For example, args {"rep", "task1"} yields branch and checkout /main/task1 and
                // sets SelectorBranch to br:/main/task1.
                case SelectorTypes.SELECTOR_CHILD:
                    selectorFormat =
                        "repository \"{0}\"" +
                        "    path \"/\"" +
                        "      branch \"/main/{1}\"" +
                        "     checkout \"/main/{1}\"  ";
                    SelectorBranch = string.Format("br:/main/{0}", args[1]);
                    SelectorRepository = args[0];
                    break;
                // Same as SELECTOR_CHILD plus a label from args[2], placed between the branch and
                // checkout rules.
                case SelectorTypes.SELECTOR_CHILD_ON_LABEL:
                    selectorFormat =
                        "repository \"{0}\"" +
                        "   path \"/\"" +
                        "     branch \"/main/{1}\"" +
                        "      label \"{2}\"" +
                        "      checkout \"/main/{1}\"  ";
                    SelectorBranch = string.Format("br:/main/{0}", args[1]);
                    SelectorRepository = args[0];
                    SelectorLabel = args[2];
                    break;
                // {1} is a path below the root and args[2] follows revno for that path, then a
                // root rule on /main follows; needs three args.
                case SelectorTypes.SELECTOR_LABELED_REV:
                    selectorFormat =
                        "repository \"{0}\"" +
                        "   path \"/{1}\"" +
                        "     branch \"/main\"" +
                        " revno \"{2}\"" +
                        "     checkout \"/main\"" +
                        "    path \"/\"" +
                        "     branch \"/main\"" +
                        "      checkout \"/main\"  ";
                    break;
                // Needs four args: repository, subpath, child branch under /main, and label; the
                // child branch {2} is reused in every branch and checkout rule.
                case SelectorTypes.SELECTOR_LABELED_FILE:
                    selectorFormat =
                        "repository \"{0}\"" +
                        "   path \"/{1}\"" +
                        "     branch \"/main/{2}\"" +
                        "      label \"{3}\"" +
                        "      checkout \"/main/{2}\"" +
                        "    path \"/\"" +
                        "     branch \"/main/{2}\"" +
                        "      checkout \"/main/{2}\"  ";
                    break;
                // The root rule carries norecursive and is written after the rule for subpath {1}.
                case SelectorTypes.SELECTOR_DIRECTORY:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "    path \"/{1}\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        "   path \"/\" norecursive" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // Writes two repository blocks: {0} mounted at /{1}, and {2} without a mount;
                // needs three args.
                case SelectorTypes.SELECTOR_MOUNT:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{2}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // Arguments come as repository and mount pairs, {0}/{1} and {2}/{3}, followed by
                // an unmounted repository {4}; needs five args.
                case SelectorTypes.SELECTOR_TWO_MOUNT:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{2}\" mount \"/{3}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{4}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // Each mounted block takes three args (repository, mount and root), so the
                // unmounted repository is {6} and seven args are needed.
                case SelectorTypes.SELECTOR_TWO_MOUNT_SUBDIRECTORY:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "  root\"/{2}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{3}\" mount \"/{4}\"" +
                        "  root\"/{5}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{6}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // The mounted repository {0} uses label {2} in place of a branch, and the second
                // repository is {3}.
                case SelectorTypes.SELECTOR_MOUNT_LABEL:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     lb \"{2}\"" +
                        " rep \"{3}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // Placeholders are out of order: {2} is the second repository, while {3} and {4}
                // are child branches under /main for the first and second repository; needs five
                // args.
                case SelectorTypes.SELECTOR_MOUNT_CHILD:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main/{3}\"" +
                        "     co \"/main/{3}\"" +
                        " rep \"{2}\"" +
                        "   path \"/\"" +
                        "     br \"/main/{4}\"" +
                        "     co \"/main/{4}\" ";
                    break;
                // Writes three rules on path "/", with branch /{1}, then /{2}, then /main, and
                // every rule checks out to /{2}; needs three args.
                case SelectorTypes.SELECTOR_TRIPLE:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "   path \"/\"" +
                        "     br \"/{1}\"" +
                        "     co \"/{2}\"" +
                        "   path \"/\"" +
                        "     br \"/{2}\"" +
                        "     co \"/{2}\"" +
                        "   path \"/\"" +
                        "      br \"/main\"" +
                        "      co \"/{2}\"";
                    break;
                // Needs four args: repository, branch, changeset for that branch, and the checkout
                // branch {3}.
                case SelectorTypes.SELECTOR_CHANGESET_ONE_BRANCH:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "   path \"/\"" +
                        "     br \"/{1}\" changeset \"{2}\"" +
                        "     co \"/{3}\" ";
                    break;
                // Args in order are repository, root branch {1}, subpath {2} and the branch {3}
                // for that subpath; the subpath rule is written before the root rule.
                case SelectorTypes.SELECTOR_MULTIPLE_BRANCH:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "   path \"/{2}\"" +
                        "     br \"/{3}\"" +
                        "     co \"/{3}\"" +
                        "   path \"/\"" +
                        "     br \"/{1}\"" +
                        "     co \"/{1}\" ";
                    break;
                // Seven args: repository {0} mounted at /{1}, its subpath {2} with branch {3}, its
                // root branch {4}, then repository {5} with branch {6}.
                case SelectorTypes.SELECTOR_MOUNT_MULTIPLE_BRANCH:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/{2}\"" +
                        "     br \"/{3}\"" +
                        "     co \"/{3}\"" +
                        "   path \"/\"" +
                        "     br \"/{4}\"" +
                        "     co \"/{4}\"" +
                        " rep \"{5}\"" +
                        "   path \"/\"" +
                        "     br \"/{6}\"" +
                        "     co \"/{6}\" ";
                    break;
                // Six args: repository, root branch {1} with changeset {2}, then subpath {3} with
                // branch {4} and changeset {5}; the subpath rule is written first.
                case SelectorTypes.SELECTOR_CHANGESET_MULTIPLE_BRANCH:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "   path \"/{3}\"" +
                        "     br \"/{4}\" changeset \"{5}\"" +
                        "     co \"/{4}\"" +
                        "   path \"/\"" +
                        "     br \"/{1}\" changeset \"{2}\"" +
                        "     co \"/{1}\" ";
                    break;
                // One changeset {2} is written for both repositories, so four args are needed:
                // mounted repository, mount path, changeset, second repository.
                case SelectorTypes.SELECTOR_CHANGESET_MULTIPLE_REP:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main\" changeset \"{2}\"" +
                        "     co \"/main\"" +
                        " rep \"{3}\"" +
                        "   path \"/\"" +
                        "     br \"/main\" changeset \"{2}\"" +
                        "     co \"/main\" ";
                    break;
                // Only the mounted repository {0} uses child branch /main/{2}; the second
                // repository {3} stays on /main.
                case SelectorTypes.SELECTOR_CHILD_ON_MOUNT_REP:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main/{2}\"" +
                        "     co \"/main/{2}\"" +
                        " rep \"{3}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\" ";
                    break;
                // Mirrors SELECTOR_CHILD_ON_MOUNT_REP: the mounted repository stays on /main while
                // the second repository {2} uses /main/{3}.
                case SelectorTypes.SELECTOR_CHILD_ON_BASE_REP:
                    selectorFormat =
                        "rep \"{0}\" mount \"/{1}\"" +
                        "   path \"/\"" +
                        "     br \"/main\"" +
                        "     co \"/main\"" +
                        " rep \"{2}\"" +
                        "   path \"/\"" +
                        "     br \"/main/{3}\"" +
                        "     co \"/main/{3}\" ";
                    break;
                // {2} is written unquoted after the smartbranch name, so args[2] is copied into
                // the selector exactly as given.
                case SelectorTypes.SELECTOR_SMARTBRANCH:
                    selectorFormat =
                        "rep \"{0}\"" +
                        "   path \"/\"" +
                        "     smartbranch \"{1}\" {2}";
                    break;
                // Any SelectorTypes value not listed above throws here, before SelectorString is
                // set.
                default:
                    throw new NotImplementedException(
                        string.Format("The Selector {0} hasn't been defined", type));
            }

            // The string[] is passed as the object[] of string.Format, so each element fills its
            // own placeholder, with {n} taking args[n], instead of the whole array filling {0}.
            SelectorString = string.Format(selectorFormat, args);
        }
    }
}
