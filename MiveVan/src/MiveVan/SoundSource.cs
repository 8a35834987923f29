/*
 * Holds the spatial state of one sound source as settable properties: position, velocity,
 * orientation, gain and a numeric id. It can copy that state field by field into a
 * MarshalledSoundSource. Position and Vector share the same three-float layout but are separate
 * types, so position cannot be assigned where a velocity or orientation is expected.
 */
namespace MiveVan
{
    /** General Sound Source tracking class
    */
    public class SoundSource
    {
        /// <summary>
        /// Defaults put the source at the origin with zero velocity and orientation, a gain of 1.0
        /// and id 0.
        /// </summary>
        public SoundSource()
        {
            Position = new Position(0.0f, 0.0f, 0.0f);
            Velocity = new Vector(0.0f, 0.0f, 0.0f);
            Orientation = new Vector(0.0f, 0.0f, 0.0f);
            Gain = 1.0f;
            SoundSourceId = 0;
        }

        public SoundSource(Position position, Vector velocity, Vector orientation, float gain, uint soundSourceId)
        {
            Position = position;
            Velocity = velocity;
            Orientation = orientation;
            Gain = gain;
            SoundSourceId = soundSourceId;
        }

        public Position Position
        {
            get;
            set;
        }

        public Vector Velocity
        {
            get;
            set;
        }

        public Vector Orientation
        {
            get;
            set;
        }

        public uint SoundSourceId
        {
            get;
            set;
        }

        public float Gain
        {
            get;
            set;
        }

        /// <summary>
        /// Builds a new MarshalledSoundSource on every call, so changing these properties later
        /// does not alter a result that was already returned.
        /// </summary>
        public MarshalledSoundSource ToMarshalledStruct()
        {
            MarshalledSoundSource marshalledSoundSource = new MarshalledSoundSource();

            marshalledSoundSource.position = Position;
            marshalledSoundSource.velocity = Velocity;
            marshalledSoundSource.orientation = Orientation;
            marshalledSoundSource.identity = SoundSourceId;
            marshalledSoundSource.gain = Gain;

            return marshalledSoundSource;
        }

    }

}
