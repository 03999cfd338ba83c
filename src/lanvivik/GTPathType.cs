/*
 * Kind of each listing entry; tests pick out File entries and key them by folder and name.
 */
namespace lanvivik {
    public enum GTPathType {
        File,
        Folder
    }
}
