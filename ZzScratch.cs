namespace DralaLin.Presentation {
public class TextLine {}
public class AudioRecorder {}
public class CueVariants {}
public class VariantManifest {}
public class AudioConfig {}
public class AudioEngineConfig {}
public class MusicVariant {}
public class SeenSet<T> {}
}
