namespace Shell {
/// One line of ResList.txt: file,crc,size.
public class FileItem {
	public string shortFile;
	public string crc;
	public uint size;
}

} // namespace Shell
