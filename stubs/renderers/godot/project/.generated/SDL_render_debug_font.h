// Placeholder for the generated debug font header.
